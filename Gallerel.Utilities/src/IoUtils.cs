using System;
using System.Collections.Generic;
using System.IO;

namespace Gallerel.Utilities
{
    /// <summary>
    /// File system and operating system helpers. The members each part calls stand in the
    /// IoUtils.*.cs files beside this one.
    /// </summary>
    public static partial class IoUtils
    {
        private const FileAttributes Unsafe = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary;

        /// <summary>
        /// The current user's roaming application data folder.
        /// </summary>
        public static string GetApplicationDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static bool IsWindows7()
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 1;
        }

        /// <summary>
        /// The folder holding the given file or folder, without a trailing separator.
        /// </summary>
        public static string GetParentDirectoryPath(string path)
        {
            return Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// The sub folders that are neither hidden, system nor temporary (nor inside one); each one
        /// left out is passed to onIgnored.
        /// </summary>
        public static IEnumerable<string> GetSafeFolders(string path, SearchOption searchOption, Action<string> onIgnored = null)
        {
            foreach (var folder in new DirectoryInfo(path).EnumerateDirectories())
            {
                if ((folder.Attributes & Unsafe) != 0)
                {
                    onIgnored?.Invoke(folder.FullName);
                    continue;
                }

                yield return folder.FullName;
                if (searchOption == SearchOption.AllDirectories)
                {
                    foreach (var subFolder in GetSafeFolders(folder.FullName, searchOption, onIgnored))
                        yield return subFolder;
                }
            }
        }

        /// <summary>
        /// The files of the folder that are neither hidden, system nor temporary; each one left out
        /// is passed to onIgnored.
        /// </summary>
        public static IEnumerable<FileInfo> GetSafeFiles(string path, Action<string> onIgnored = null)
        {
            foreach (var file in new DirectoryInfo(path).EnumerateFiles())
            {
                if ((file.Attributes & Unsafe) != 0)
                    onIgnored?.Invoke(file.FullName);
                else
                    yield return file;
            }
        }
    }
}
