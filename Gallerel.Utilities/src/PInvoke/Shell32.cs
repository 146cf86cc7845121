using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Gallerel.Utilities.PInvoke
{
    public static class Shell32
    {
        /// <summary>
        /// True when the current user runs with administrator rights.
        /// </summary>
        public static bool IsUserAnAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private const int ShcneUpdateDir = 0x1000;
        private const int ShcneUpdateItem = 0x2000;
        private const uint ShcnfPathW = 0x0005;
        // Read by the overlay icon handler: the sync folder and whether it is syncing.
        private const string SyncFolderKey = @"Software\Gallerel\bridafen\SyncFolder";

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

        /// <summary>
        /// Lets Explorer redraw the file or folder (its overlay icon); nothing off Windows.
        /// </summary>
        public static void UpdateShell(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !string.IsNullOrEmpty(path))
            {
                SHChangeNotify(Directory.Exists(path) ? ShcneUpdateDir : ShcneUpdateItem, ShcnfPathW, path, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Registers the folder for the overlay icons as syncing.
        /// </summary>
        public static void SetIconRegKeys(string path)
        {
            SetSyncFolderKey(path, 1);
        }

        /// <summary>
        /// Marks the folder as no longer syncing for the overlay icons.
        /// </summary>
        public static void DisableSyncRegKey(string path)
        {
            SetSyncFolderKey(path, 0);
        }

        private static void SetSyncFolderKey(string path, int sync)
        {
            // No folder chosen yet: nothing to mark for the overlay icons.
            if (string.IsNullOrEmpty(path)) return;
            using (var key = Registry.CurrentUser.CreateSubKey(SyncFolderKey))
            {
                key.SetValue("Path", path);
                key.SetValue("Sync", sync, RegistryValueKind.DWord);
            }
            UpdateShell(path);
        }
    }
}
