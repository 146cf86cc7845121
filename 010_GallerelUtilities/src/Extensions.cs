using System.Collections.Concurrent;

namespace Gallerel.Utilities
{
	public static class Extensions
	{
		public static void Clear<T>(this ConcurrentQueue<T> queue)
		{
			T item;
			while (queue.TryDequeue(out item));
		}
	}
}
