using System.IO;

namespace Gallerel.Utilities
{
    public static partial class IoUtils
    {
        /// <summary>
        /// The drive and its free space in MB found by the last low space check (IsAvailableDiskSpace).
        /// </summary>
        public static string LowFreeSpaceDrive { get; private set; }

        public static long LowFreeSpaceAvailable { get; private set; }

        /// <summary>
        /// Deletes everything inside the folder; the folder itself stays.
        /// </summary>
        public static void WipeFolder(string folder)
        {
            var directory = new DirectoryInfo(folder);
            foreach (var file in directory.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }

            foreach (var subdirectory in directory.GetDirectories())
            {
                WipeFolder(subdirectory.FullName);
                subdirectory.Delete();
            }
        }
    }
}
