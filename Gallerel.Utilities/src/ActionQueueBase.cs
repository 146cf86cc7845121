/*
 * Runs one background task and lets callers start and cancel it under one async lock that every
 * Start overload and Stop share. The protected Start overloads launch a delegate on the thread
 * pool and store the task in BackgroundTask. The public Start only starts a task that is still in
 * the Created state. Stop cancels CancellationTokenSource and drops the task reference.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.Utilities.Threading;
using Debug = System.Diagnostics.Debug;

namespace Gallerel.Utilities
{
	public abstract class ActionQueueBase
	{
		protected Task								BackgroundTask;
        protected CancellationTokenSource			CancellationTokenSource;
		/// <summary>
		/// False while no token source is assigned, and true once Stop has cancelled it.
		/// </summary>
		protected bool								StopRequested 			=> CancellationTokenSource != null && CancellationTokenSource.IsCancellationRequested;

		protected async Task Start(Func<CancellationToken, Task> taskDelegate, CancellationToken cancellationToken)
        {
        	using (await _stoppingLock.LockAsync())
	        {
		        BackgroundTask = Task.Run(() =>taskDelegate(cancellationToken));
	        }
        }

		protected async Task Start(Func<Task> taskDelegate)
		{
			using (await _stoppingLock.LockAsync())
			{
				BackgroundTask = Task.Run(taskDelegate);
			}
		}

		/// <summary>
		/// BackgroundTask must already be set. Tasks from Task.Run are already scheduled, so only a
		/// task created unstarted reaches this Start call.
		/// </summary>
		public virtual async Task Start()
        {
        	using (await _stoppingLock.LockAsync())
	        {
		        if (BackgroundTask.Status == TaskStatus.Created)
		        {
			        BackgroundTask.Start(TaskScheduler.Default);
		        }
	        }
        }

		private readonly AsyncLock					_stoppingLock 			= new AsyncLock();

		public virtual async Task Stop()
        {
			// Any exception raised inside, including one from Cancel, is swallowed, so Stop does
			// not throw.
			try
			{
				using (await _stoppingLock.LockAsync())
				{
					if (CancellationTokenSource != null)
					{
						if (BackgroundTask != null)
						{
							// Only a running or activation-pending task is cancelled, and Stop
							// does not wait for it to end. A finished or unstarted task keeps its
							// reference, and the token is left uncancelled. The delegate sees the
							// cancel only if it was handed this source's token.
							if (BackgroundTask.Status == TaskStatus.Running || BackgroundTask.Status == TaskStatus.WaitingForActivation)
							{
								CancellationTokenSource.Cancel();
								BackgroundTask = null;
							}
						}
						else
						{
							CancellationTokenSource.Cancel();
						}
					}
				}
			}
			catch (Exception)
			{
			}
        }
	}
}
