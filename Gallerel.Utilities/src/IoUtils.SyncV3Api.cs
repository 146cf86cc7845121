/*
 * Reads a numeric id that the file system keeps for a file or folder. On Unix it uses reflection
 * over Mono.Posix to read the inode. Elsewhere it opens the path with CreateFileW and asks
 * GetFileInformationByHandle for the file index. Any exception or failed call gives 0.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Gallerel.Utilities
{
    public static partial class IoUtils
    {
        /// <summary>
        /// Passed as flagsAndAttributes only when a folder is opened.
        /// </summary>
        private const int BackupSemanticsFlag = 0x02000000;

        /// <summary>
        /// The file system's id of a file or folder: the NTFS file index, or under Mono on Unix the
        /// inode; 0 when it can't be read.
        /// </summary>
        public static long GetOSFileSystemId(string path, bool isFolder)
        {
            // One try covers both branches, so a missing Mono.Posix assembly, a missing path or a
            // refused open all end in 0.
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Type.GetType with throwOnError set throws when the type can't be loaded, and
                    // the catch below turns that into 0.
                    var unixInfo = Activator.CreateInstance(Type.GetType("Mono.Unix.UnixFileInfo, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true), path);
                    return (long)unixInfo.GetType().GetProperty("Inode").GetValue(unixInfo);
                }

                // Folders can only be opened with backup semantics.
                using (var handle = OpenForFileId(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, isFolder ? BackupSemanticsFlag : 0, IntPtr.Zero))
                {
                    // The halves are joined: high 1 and low 5 give 0x100000005. The low half is a
                    // uint, so it is zero-extended, not sign-extended.
                    if (!handle.IsInvalid && GetFileIdInformation(handle, out var info))
                        return ((long)info.FileIndexHigh << 32) | info.FileIndexLow;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Field order and sizes must match the native structure that GetFileInformationByHandle
        /// fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileIdInformation
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        /// <summary>
        /// Called with desired access 0, so the handle is used only to query file information,
        /// never to read or write.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle OpenForFileId(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes, FileMode creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool GetFileIdInformation(SafeFileHandle file, out FileIdInformation fileInformation);
    }
}
