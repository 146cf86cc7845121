using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Gallerel.Utilities
{
	public static class Extensions
	{
		public static void Clear<T>(this ConcurrentQueue<T> queue)
		{
			T item;
			while (queue.TryDequeue(out item));
		}

		/// <summary>
		/// True when the two strings differ, but only in letter case.
		/// </summary>
		public static bool IsDifferentInCaseOnly(this string value, string other)
		{
			return !string.Equals(value, other, StringComparison.Ordinal) && string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The characters joined by commas, each one in single quotes when quoted is set.
		/// </summary>
		public static string ToCommaSeparatedString(this char[] chars, bool quoted = false)
		{
			return string.Join(",", chars.Select(c => quoted ? "'" + c + "'" : c.ToString()));
		}
	}
}
