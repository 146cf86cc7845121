/*
 * Windows helpers: OS and BitLocker edition checks, byte-size text, free file names and drive
 * letters, partitioning a raw disk with diskpart, and finding files that other processes hold
 * open. The lock checks walk the folder and its sub folders through GetSafeFilesUnder.
 * GetListOfLockedFiles tries an exclusive open on each file, while GetHoldingProcesses asks the
 * Restart Manager, through GetProcessIdsHoldingFile, which processes hold each file. Each Restart
 * Manager query runs in its own session, which is ended on every path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Gallerel.Utilities
{
    /// <summary>
    /// A process with an open handle on a file.
    /// </summary>
    public class ProcessFileSystemInfo
    {
        /// <summary>
        /// Filled by GetHoldingProcesses with a process and one file it holds; a process holding
        /// several files gives several instances.
        /// </summary>
        public Process Process;
        public FileSystemInfo FileSystemInfo;
    }

    /// <summary>
    /// The members used by the secure containers and telbeTix.
    /// </summary>
    public static partial class IoUtils
    {
        /// <summary>
        /// Version 6.1 is Windows 7, so 6.1 and above pass.
        /// </summary>
        public static bool IsWindows7OrAbove()
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 1);
        }

        /// <summary>
        /// BitLocker comes with Windows 7 Enterprise and Ultimate, and with the editions of later
        /// versions that are not Home (Core) or Starter.
        /// </summary>
        public static bool DoesOSSupportBitlocker()
        {
            // A missing key or value gives null and then false.
            var edition = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", null) as string;
            if (edition == null)
                return false;
            // Windows 7 needs an Enterprise or Ultimate edition. Later versions pass unless
            // EditionID starts with Core, Home or Starter, so Professional gives true and CoreN
            // gives false.
            if (IsWindows7())
                return edition.StartsWith("Enterprise") || edition.StartsWith("Ultimate");
            return !(edition.StartsWith("Core") || edition.StartsWith("Home") || edition.StartsWith("Starter"));
        }

        /// <summary>
        /// A byte count as text, e.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string ToMemorySizeString(this long size)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            double value = size;
            var unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB: 1048576 gives 1 MB
            // and 2^50 gives 1024 TB. Math.Abs lets negatives scale too, so -2048 gives -2 KB.
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // 0.## prints at most two decimals, using the current culture's separator.
            return string.Format("{0:0.##} {1}", value, units[unit]);
        }

        /// <summary>
        /// A free name beside the file: "a.txt" with prefix "M" gives "a (M1).txt", or "a (M2).txt"
        /// when that one exists.
        /// </summary>
        public static string AddNumericExtension(string path, string prefix)
        {
            var folder = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            // The loop has no upper bound and ends at the first name that is neither an existing
            // file nor an existing folder.
            for (var number = 1; ; number++)
            {
                var newPath = Path.Combine(folder, $"{name} ({prefix}{number}){extension}");
                if (!File.Exists(newPath) && !Directory.Exists(newPath))
                    return newPath;
            }
        }

        /// <summary>
        /// A drive letter ("F:") not in use: the preferred one if it is free, otherwise the first
        /// free one from driveLetterToStartWith to Z; null when none is free.
        /// </summary>
        public static string GetNewDriveLetter(string preferredDriveLetter, string driveLetterToStartWith, out List<string> driveLettersFoundOnSystem)
        {
            // Logical drives come back as C:\ and are normalized to C: for comparison; the same
            // list is handed back to the caller.
            var used = driveLettersFoundOnSystem = Environment.GetLogicalDrives().Select(d => d.TrimEnd('\\').ToUpperInvariant()).ToList();
            // Only the first character of the preferred letter counts, so e, E: and e:\ all mean
            // E:.
            if (!string.IsNullOrWhiteSpace(preferredDriveLetter) && !used.Contains(char.ToUpperInvariant(preferredDriveLetter[0]) + ":"))
                return char.ToUpperInvariant(preferredDriveLetter[0]) + ":";

            // Without a start letter the search begins at D, and letters before the start are
            // never tried. For example, with C, D and E in use, E as the preferred letter and no
            // start letter, D and E are skipped and F: is returned.
            var start = string.IsNullOrWhiteSpace(driveLetterToStartWith) ? 'D' : char.ToUpperInvariant(driveLetterToStartWith[0]);
            for (var letter = start; letter <= 'Z'; letter++)
            {
                if (!used.Contains(letter + ":"))
                    return letter + ":";
            }
            // Every letter from the start letter to Z is in use.
            return null;
        }

        /// <summary>
        /// Initializes the raw disk (physicalPath \\.\PhysicalDriveN) as MBR with one primary
        /// partition over the whole disk, through diskpart (needs elevation).
        /// </summary>
        public static void InitAndPartitionDisk(string physicalPath, ulong size)
        {
            // Takes the trailing digits of the path: \\.\PhysicalDrive3 gives 3.
            var diskNumber = new string(physicalPath.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
            var script = Path.GetTempFileName();
            try
            {
                // The noerr steps let the script continue when the disk is already online or not
                // read-only; create partition primary has no size, so the partition takes the
                // disk's free space.
                File.WriteAllLines(script, new[]
                {
                    "select disk " + diskNumber, "online disk noerr", "attributes disk clear readonly noerr", "convert mbr", "create partition primary"
                });
                // No shell is used, so the exit code can be read; the wait has no timeout.
                using (var diskpart = Process.Start(new ProcessStartInfo("diskpart.exe", $"/s \"{script}\"") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    diskpart.WaitForExit();
                    // diskpart reports failure through its exit code, and a nonzero code becomes
                    // an IOException.
                    if (diskpart.ExitCode != 0)
                        throw new IOException($"diskpart failed on disk {diskNumber} with exit code {diskpart.ExitCode}");
                }
            }
            finally
            {
                // The script file is deleted whether diskpart succeeded or not.
                File.Delete(script);
            }
        }

        /// <summary>
        /// The files under the folder (not hidden, system or temporary) that another process holds
        /// open; fileChecked is called after each file.
        /// </summary>
        public static void GetListOfLockedFiles(string folder, ref List<string> lockedFiles, Action fileChecked)
        {
            // lockedFiles is appended to and never cleared.
            foreach (var file in GetSafeFilesUnder(folder))
            {
                try
                {
                    // Opening for read with no sharing fails with IOException while another handle
                    // is open. Other exceptions, such as access denied, are not caught and end the
                    // scan.
                    using (file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                    }
                }
                catch (IOException)
                {
                    lockedFiles.Add(file.FullName);
                }
                // Called for every file, locked or not, so a caller can count progress.
                fileChecked();
            }
        }

        /// <summary>
        /// Each process holding a file under the folder, with that file (Restart Manager).
        /// </summary>
        public static IEnumerable<ProcessFileSystemInfo> GetHoldingProcesses(string folder)
        {
            // Lazy: each file is queried only as the caller enumerates.
            foreach (var file in GetSafeFilesUnder(folder))
            {
                foreach (var processId in GetProcessIdsHoldingFile(file.FullName))
                {
                    Process process;
                    try
                    {
                        // A process can exit between the Restart Manager query and this lookup,
                        // and GetProcessById then throws ArgumentException.
                        process = Process.GetProcessById(processId);
                    }
                    catch (ArgumentException)
                    {
                        continue; // it has exited
                    }
                    yield return new ProcessFileSystemInfo { Process = process, FileSystemInfo = file };
                }
            }
        }

        private static IEnumerable<FileInfo> GetSafeFilesUnder(string folder)
        {
            // The folder itself comes first, then each folder from GetSafeFolders, and their files
            // are flattened in that order.
            return new[] { folder }.Concat(GetSafeFolders(folder, SearchOption.AllDirectories)).SelectMany(f => GetSafeFiles(f));
        }

        private static int[] GetProcessIdsHoldingFile(string path)
        {
            // The first RmGetList call, made without an array, returns this code together with the
            // needed count when any process holds the file.
            const int errorMoreData = 234;
            // The session handle from here is passed to every later call.
            CheckRm(RmStartSession(out var session, 0, new StringBuilder(64)));
            try
            {
                CheckRm(RmRegisterResources(session, 1, new[] { path }, 0, null, 0, null));
                uint needed, count = 0, reasons = 0;
                // Sizing call with count 0 and a null array; a result of 0 means no process holds
                // the file, so an empty array is returned.
                var result = RmGetList(session, out needed, ref count, null, ref reasons);
                if (result != errorMoreData)
                {
                    CheckRm(result);
                    return new int[0];
                }
                // The second call has room for needed entries, so needed 2 gives an array of 2,
                // and count comes back as the number filled, which Take trims to. If more holders
                // appear between the two calls, the second call returns an error and CheckRm
                // throws.
                var infos = new RM_PROCESS_INFO[needed];
                count = needed;
                CheckRm(RmGetList(session, out needed, ref count, infos, ref reasons));
                return infos.Take((int)count).Select(i => i.Process.dwProcessId).ToArray();
            }
            finally
            {
                // Ends the session on every path, including when an exception is thrown.
                RmEndSession(session);
            }
        }

        /// <summary>
        /// Restart Manager functions return Win32 error codes, with 0 meaning success.
        /// </summary>
        private static void CheckRm(int error)
        {
            if (error != 0)
                throw new Win32Exception(error);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// The layout must match the native structure: Unicode, with fixed inline buffers of 256
        /// and 64 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }

        /// <summary>
        /// Restart Manager imports; strings marshal as UTF-16.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint sessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint sessionHandle, uint files, string[] fileNames, uint applications, RM_UNIQUE_PROCESS[] rgApplications, uint services, string[] serviceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint sessionHandle, out uint procInfoNeeded, ref uint procInfo, [In, Out] RM_PROCESS_INFO[] affectedApps, ref uint rebootReasons);
    }
}
