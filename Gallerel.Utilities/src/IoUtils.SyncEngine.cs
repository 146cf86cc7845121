using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.Utilities
{
    /// <summary>
    /// The members used by the sync engine.
    /// </summary>
    public static partial class IoUtils
    {
        // MAX_PATH, and the longest folder path that still leaves room for an 8.3 file name.
        private const int MaxFilePathLength = 260;
        private const int MaxFolderPathLength = 248;
        // Free space below which the daily check warns, in bytes.
        private const long LowDiskSpace = 100L * 1024 * 1024;

        /// <summary>
        /// True when the path, taken below syncLocation when relative, is too long for Windows;
        /// with isFolder unset, an existing folder counts as a folder.
        /// </summary>
        public static bool IsPathTooLong(string path, string syncLocation, bool? isFolder = null)
        {
            var fullPath = Path.Combine(syncLocation, path);
            var folder = isFolder ?? Directory.Exists(fullPath);
            return fullPath.Length >= (folder ? MaxFolderPathLength : MaxFilePathLength);
        }

        /// <summary>
        /// True when path lies below folder; path equal to folder counts only when orSame is set.
        /// </summary>
        public static bool IsPathInFolder(string path, string folder, bool orSame)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var root = folder.TrimEnd(separators);
            var trimmed = path.TrimEnd(separators);
            if (trimmed.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                return orSame;
            }

            return trimmed.StartsWith(root, StringComparison.OrdinalIgnoreCase) && separators.Contains(trimmed[root.Length]);
        }

        /// <summary>
        /// Creates the folder that is to hold the file.
        /// </summary>
        public static void CreateFolderIfNeeded(string filePath)
        {
            var folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// A new, unused file name in the folder, which is created if missing.
        /// </summary>
        public static string GetTempFilePath(string folder)
        {
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        }

        /// <summary>
        /// True when the file exists under exactly this name. A file whose name differs only in
        /// case is returned in existingFullName, and the result is then false.
        /// </summary>
        public static bool FileExists(string path, ILogger logger, out string existingFullName)
        {
            existingFullName = null;
            try
            {
                var folder = Path.GetDirectoryName(path);
                var name = Path.GetFileName(path);
                if (!Directory.Exists(folder))
                {
                    return false;
                }

                var match = Directory.EnumerateFiles(folder).FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase));
                if (match != null && Path.GetFileName(match) != name)
                {
                    existingFullName = match;
                    return false;
                }

                return match != null;
            }
            catch (Exception e)
            {
                logger.LogException(e, "FileExists " + path);
                return false;
            }
        }

        /// <summary>
        /// True when another handle keeps the file from being opened exclusively.
        /// </summary>
        public static bool IsFileLocked(string path)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// The names of the processes holding the file open (Restart Manager).
        /// </summary>
        public static IEnumerable<string> GetProcessesHoldingFile(string path)
        {
            return GetProcessIdsHoldingFile(path).Select(id => Process.GetProcessById(id).ProcessName);
        }

        /// <summary>
        /// True when the drive that receives the data has room for size bytes (for the low space
        /// check, size is not known and LowDiskSpace must stay free). With a secure container the
        /// container drive counts, and while its disk file can still grow (physical size above
        /// 0), so does the drive holding that file.
        /// </summary>
        public static bool IsAvailableDiskSpace(long size, string syncFolder, bool usesSecureContainer, string secureContainerDrive,
            string containerPath, long secureContainerPhysicalSize, bool lowSpaceCheck)
        {
            var needed = Math.Max(size, 0) + (lowSpaceCheck ? LowDiskSpace : 0);
            var drive = usesSecureContainer ? secureContainerDrive : syncFolder;
            var driveInfo = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(drive)));
            if (driveInfo.AvailableFreeSpace < needed)
            {
                LowFreeSpaceDrive = driveInfo.Name;
                LowFreeSpaceAvailable = driveInfo.AvailableFreeSpace / (1024 * 1024);
                return false;
            }

            return !usesSecureContainer || secureContainerPhysicalSize == 0
                   || new DriveInfo(Path.GetPathRoot(containerPath)).AvailableFreeSpace >= needed;
        }
    }
}
