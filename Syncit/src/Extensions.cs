namespace Syncit
{
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Shell;

    using Gallerel.Utilities;

    public static class StringExtensions
    {
        /// <summary>
        /// "My Host.Example " gives "myhost.example".
        /// </summary>
        public static string ToLowerRemoveSpaces(this string value)
        {
            return value.Replace(" ", string.Empty).ToLowerInvariant();
        }

        public static string GetParentDirectoryPath(this string path)
        {
            return IoUtils.GetParentDirectoryPath(path);
        }

        /// <summary>
        /// Sets the volume label of the drive ("S:").
        /// </summary>
        public static void ChangeVolumeLabel(this string drive, string label)
        {
            new DriveInfo(drive).VolumeLabel = label;
        }
    }

    public static class ApplicationExtensions
    {
        /// <summary>
        /// The taskbar jump list gets one entry that opens the drive in Explorer.
        /// </summary>
        public static void UpdateJumpList(this Application application, string drive)
        {
            var jumpList = new JumpList();
            jumpList.JumpItems.Add(new JumpTask { Title = drive, ApplicationPath = "explorer.exe", Arguments = drive + "\\" });
            JumpList.SetJumpList(application, jumpList);
            jumpList.Apply();
        }

        public static string UsersSyncFolder(this Application application)
        {
            return ComponentsFactory.Configuration.SyncFolder;
        }
    }

    public static class DriveInfoExtensions
    {
        /// <summary>
        /// The first unused drive letter from the configured start letter on, as "F:".
        /// </summary>
        public static string GetDefaultSecureContainerDrive()
        {
            var used = DriveInfo.GetDrives().Select(drive => char.ToUpperInvariant(drive.Name[0])).ToList();
            var letter = char.ToUpperInvariant(ComponentsFactory.Configuration.DriveLetterToStartSearchWith[0]);
            while (letter < 'Z' && used.Contains(letter))
            {
                letter++;
            }

            return letter + ":";
        }
    }

    public static class SecureContainersConstants
    {
        public const ulong DefaultSizeInBytes = 20UL * 1024UL * 1024UL * 1024UL;

        public static string DefaultSecureContainerPath
        {
            get { return Helper.GetApplicationDataFolder(); }
        }
    }
}
