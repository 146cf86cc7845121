/*
 * Runs the engine's sync cycle against the server. SyncNowThread does one forced, full recursive
 * listing and sync, and SyncLoop keeps polling on a schedule while the server stays connected and
 * authorized. Both take AsyncLock and pause the action queue while they fetch top-folder rev infos
 * and call Sync, then resume the queue and save the file info repository. Start launches the
 * action queue, runs SyncNowThread once, and then starts SyncLoop as the background task if none
 * is running.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Gallerel.Utilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;
using Action = System.Action;
using System.Xml.Serialization;
using Gallerel.Sync.Common.Utilities;

namespace Gallerel.Sync.Engine
{
	public partial class SyncEngine : ActionQueueBase, ISyncEngine
	{
		/// <summary>
		/// If PollInterval is negative, the loop returns at once with Syncing cleared. When
		/// CheckScheduledSync returns true, the next pass skips polling and only resets the flag.
		/// </summary>
		public async Task SyncLoop(CancellationToken cancellationToken)
		{
			Debug.Assert(ThreadingHelper.IsOrderlyInvokeRequired());
			Syncing = true;
			// MinValue makes the first SaveCache call save at once.
			DateTime lastSave = DateTime.MinValue;
			bool haveWork = false;
			// Starting at Now makes clear true on the first poll, so that poll passes fullPoll as
			// true.
			DateTime nextCacheClear = DateTime.Now;
			if (_serverFacade.ConnectedToServerAndAuthorized)
			{
				if (_syncConfig.PollInterval < 0)
				{
					Syncing = false;
					return;
				}

				while (_serverFacade.ConnectedToServerAndAuthorized)
				{
					// Ping calls stay suspended until WorkToDo is false at one of the checks
					// below.
					_serverFacade.SuspendPingCalls();
					using (await AsyncLock.LockAsync())
					{
						if (!haveWork)
						{
							if (_actionQueueManager.Free)
							{
								// A cancelled token is replaced with a fresh source and token, so
								// a poll can still run after an earlier cancellation.
								if (cancellationToken.IsCancellationRequested)
								{
									CancellationTokenSource = new CancellationTokenSource();
									cancellationToken = CancellationTokenSource.Token;
								}
								// Queued actions are held back while listing and syncing, and
								// handling resumes after Sync or after the stop signal.
								await _actionQueueManager.PauseHandling();
								_syncStarted?.Invoke();
								bool clear = DateTime.Now >= nextCacheClear;
								DateTime pollStart = DateTime.Now;

								_logger.WriteLine(Severity.Warning, $"Performance: Begin Single List Poll: {pollStart:hh:mm:ss.fff tt}");
								Dictionary<string, RevInfo> currentCloudRevInfo = null;
								// Rev info stays null when the connection drops or a stop is
								// requested, and the else branch then completes the stop task
								// instead of syncing.
								if (_serverFacade.ConnectedToServerAndAuthorized && !StopRequested)
								{
									currentCloudRevInfo = await GetTopFoldersRevInfos(clear, true, cancellationToken);
								}

								_fileInfoRepository.LastCheck = DateTime.Now;
								if (clear)
								{
									nextCacheClear = DateTime.Now;
								}

								if (_serverFacade.ConnectedToServerAndAuthorized && !StopRequested)
								{
									EnableWatchers();
									await Sync(false, currentCloudRevInfo, cancellationToken);
								}
								else
								{
									_stopSyncTaskSource.TrySetResult(true);
								}

								await _actionQueueManager.ResumeHandling();
								_logger.WriteLine(Severity.Warning, $"Performance: End Single List Poll: {pollStart:hh:mm:ss.fff tt}");
								_logger.WriteLine(Severity.Warning, $"Performance: Time Lapse Poll: {DateTime.Now.Subtract(pollStart).TotalMilliseconds}ms");
							}
							else
							{
								// A busy queue skips this poll, and the cache clear time moves to
								// now.
								nextCacheClear = DateTime.Now;

								_logger.WriteLine(Severity.Warning, !_actionQueueManager.Free ? "items in ActionQueueManager - don't poll": "handing item - don't poll");
							}

							_fileInfoRepository.Save(false);
						}
						else
						{
							haveWork = false;
						}

						// The wait below runs until this time, so each pass schedules the next
						// one.
						_nextPoll = SetNextPollTime();
					}

					if ( !WorkToDo )
					{
						Syncing = false;
						_serverFacade.ResumePingCalls();
						haveWork = await CheckScheduledSync();
					}

					// The loop waits in one-second blocking steps while authenticated. For
					// example, a poll due 5 seconds away gives about five iterations, and
					// SaveCache saves on the first step only if its 60-second interval has passed.
					while (DateTime.Now < _nextPoll &&
					       _serverFacade.AuthState == AuthorizationState.Authenticated)
					{
						lastSave = await SaveCache(lastSave);
						Thread.Sleep(1000);
					}

					if ( !WorkToDo )
					{
						_serverFacade.ResumePingCalls();
						haveWork = await CheckScheduledSync();
					}
				}
			}
		}

		/// <summary>
		/// Takes the time the next save is due and returns the new due time. Called at 10:00:00
		/// with MinValue, it saves under AsyncLock and returns 10:01:00; calls before then return
		/// the input unchanged.
		/// </summary>
		private async Task<DateTime> SaveCache(DateTime nextCacheSave)
		{
			if (DateTime.Now >= nextCacheSave)
			{
				using (await AsyncLock.LockAsync())
				{
					_fileInfoRepository.Save(false);
				}

				nextCacheSave = DateTime.Now.AddMilliseconds(60000);
			}

			return nextCacheSave;
		}

		public override async Task Start()
		{
			// Nothing starts unless the current user sign-in has sync enabled.
			if (_usersSignIns.GetCurrentUserSignIn().IsSyncEnabled)
			{
				// One token source is shared by the action queue, the first forced sync and the
				// loop.
				CancellationTokenSource = new CancellationTokenSource();
				await _actionQueueManager.Start(CancellationTokenSource);
				await SyncNowThread(CancellationTokenSource.Token);
				// Stop drops the task but the loop goes on polling, so one is started only when
				// none runs.
				if (_syncLoopTask == null || _syncLoopTask.IsCompleted)
				{
					await Start(SyncLoop, CancellationTokenSource.Token);
					_syncLoopTask = BackgroundTask;
				}
			}
		}

		private Task _syncLoopTask;

		/// <summary>
		/// Clears all queued actions before a full recursive sync. When not connected and
		/// authorized, it only calculates the next sync time, and Syncing stays true.
		/// </summary>
		public async Task SyncNowThread(CancellationToken cancellationToken)
		{

			Debug.Assert(ThreadingHelper.IsOrderlyInvokeRequired());
			Syncing = true;
			_syncStarted?.Invoke();
			if (_serverFacade.ConnectedToServerAndAuthorized)
			{
				var start = DateTime.Now;
				_logger.WriteLine(Severity.Warning, $"Performance: Begin Single List: {start.ToShortTimeString()}");
				_preparingToSync?.Invoke();
				using (await AsyncLock.LockAsync())
				{
					if (cancellationToken.IsCancellationRequested)
					{
						CancellationTokenSource = new CancellationTokenSource();
						cancellationToken = CancellationTokenSource.Token;
					}
					_actionQueueManager.Clear();
					await _actionQueueManager.PauseHandling();
					_logger.WriteLine(Severity.Warning, "SyncNow");
					Dictionary<string, RevInfo> currentCloudRevInfo = await GetTopFoldersRevInfos(true, true, cancellationToken);
					_fileInfoRepository.LastCheck = DateTime.Now;
					if (StopRequested)
					{
						_stopSyncTaskSource.TrySetResult(true);
					}
					else
					{
						EnableWatchers();
						await Sync(true, currentCloudRevInfo, cancellationToken);
					}

					// The loop's first wait is measured from the end of this sync.
					_nextPoll = SetNextPollTime();
					await _actionQueueManager.ResumeHandling();
					_fileInfoRepository.Save(false);
				}
			    _logger.WriteLine(Severity.Warning, $"Performance: End Single List: {start.ToShortTimeString()}");
			    _logger.WriteLine(Severity.Warning, $"Performance: Time Lapse: {DateTime.Now.Subtract(start).TotalMilliseconds}ms");
			    return;
			}

			_syncConfig.CalculateNextSyncTime();
		}
		
		/// <summary>
		/// returns a dictionary of revinfos associated with objectid's from the top folders
		/// </summary>
		/// <param name="allSubfoldersAndFiles"> do a full recursive listing of all folders</param>
		public async Task<Dictionary<string, RevInfo>> GetTopFoldersRevInfos(bool fullPoll, bool allSubfoldersAndFiles, CancellationToken cancellationToken)
		{
            // A non-recursive listing that the server reports as unchanged returns null. Otherwise
            // the result is built by CreateRevInfoCache. A null server result or any exception,
            // including cancellation, gives an empty dictionary.
            _logger.WriteLine(Severity.Warning, "GetTopFoldersRevInfos");
            try
			{
				using (await RootFoldersLock.LockAsync())
				{
					var serverRevInfo = await _serverFacade.GetTopFolders(allSubfoldersAndFiles, cancellationToken);

					if (serverRevInfo != null)
                {
                    return !allSubfoldersAndFiles && serverRevInfo.UnchangedFromLastSync 
                        ? null 
                        : RevInfoHelper.CreateRevInfoCache(
                            _fileInfoRepository, 
                            _logger, serverRevInfo, 
                            fullPoll, 
                            allSubfoldersAndFiles, 
                            _syncConfig);
                }

				}
			
			}
			catch (Exception e)
			{
				// The exception is logged and swallowed, so callers get the empty dictionary.
				_logger.LogException(e, "");
			}
			return new Dictionary<string, RevInfo>();
		}

	}
}
