/*
 * Treats two change events as equal when change type and full path match exactly, with the path
 * compared ordinally; null never equals anything, and the hash mixes both fields.
 */
using System.Collections.Generic;
using System.IO;

namespace Gallerel.Utilities {
	public class FileSystemEventArgsComparer : IEqualityComparer<FileSystemEventArgs> {
		public bool Equals(FileSystemEventArgs x, FileSystemEventArgs y) {
			return x != null && y != null && x.ChangeType == y.ChangeType && x.FullPath.Equals(y.FullPath); 
		}

		public int GetHashCode(FileSystemEventArgs obj) {
			if (obj == null) {
				return 0;
			}
			return ((obj.FullPath ?? string.Empty).GetHashCode() * 397) ^ obj.ChangeType.GetHashCode();
		}
	}
}
