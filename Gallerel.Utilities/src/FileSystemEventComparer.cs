/*
 * Orders change events so Deleted ones sort after all other kinds; every other pair, including any
 * with null, compares equal.
 */
using System.Collections.Generic;
using System.IO;

namespace Gallerel.Utilities {
	internal class FileSystemEventComparer : IComparer<FileSystemEventArgs> {
		public int Compare(FileSystemEventArgs x, FileSystemEventArgs y) {
			if (x == null || y == null) {
				return 0;
			}
			if (x.ChangeType == WatcherChangeTypes.Deleted && y.ChangeType != WatcherChangeTypes.Deleted) {
				return 1;
			}
			if (x.ChangeType != WatcherChangeTypes.Deleted && y.ChangeType == WatcherChangeTypes.Deleted) {
				return -1;
			}
			return 0;
		}
	}
}
