namespace Gallerel.Sync.Common.Interfaces
{
    using System;

    public interface IConfiguration
    {
        event Action<DateTime> NextScheduleSyncNowUpdateChanged;

        event Action<string> AuthChanged;

        event Action SyncFolderChanged;

        event Action Loaded;

        string SyncLocation { get; }

        string SyncFolder { get; set; }

        /// <summary>
        /// Returns the temporary folder used for the given sync location.
        /// </summary>
        string GetTempSyncLocation(string syncLocation);

        string ProductFolder { get; }

        string Auth { get; set; }

        string User { get; set; }

        /// <summary>
        /// Empty string for user which was logged in in older versions, a generated id for new users.
        /// </summary>
        string UserClientId { get; set; }

        string AppId { get; set; }

        long MaxSizeToSend { get; set; }

        // Format "@ Acme"
        string CompanyPlusProductNamePathEnding();

        SendFileSettings SendFileSettings { get; set; }

        // poll interval
        double PollInterval { get; set; }

        /// <summary>
        /// PollInterval grows by PollIncreaseRate and is reset to DefaultPollInterval;
        /// PollIntervalMax is its upper bound.
        /// </summary>
        double DefaultPollInterval { get; set; }

        double PollIncreaseRate { get; set; }

        double PollIntervalMax { get; set; }

        // connection timeout in seconds (it decreased to 30 seconds) to turn app to OfflineState
        int Timeout { get; set; }

        // seconds to wait for network to be available
        int SecondsToWaitForNetwork { get; set; }

        int ReadWriteTimeout { get; set; }

        bool AutoSync { get; set; }

        string Device { get; set; }

        string DriveLetterToStartSearchWith { get; set; }

        double AutoSyncSchedulePoll { get; set; }

        DateTime NextScheduleSyncNow { get; set; }

        void CalculateNextSyncTime();

        string DefaultSyncFolder { get; }

        // We use RevInfo style path to store it in memory. It's also easy to store on local machine and compare with client's file system path.
        // It is more efficient to store the remote path on the client file system.  There is really no need to store the local path.
        // Storing the remote path locally makes us independant of devices.  This is useful in DR scenarios where the device letter changes.
        // We do not want our meta data files incorrectly uploaded if the temp folder is too large.  We need to add an extension to all local path to ensure that our meta data files are not uploaded.
        string GetRevInfoStylePath(string fullPath);

        /// <summary>
        /// Inverse of GetRevInfoStylePath.
        /// </summary>
        string GetFullPath(string revInfoStylePath);

        string GetFullPath(RevInfo folderRevInfo);

        ulong SecureContainerSize { get; set; }

        void SetSecureContainerFolders(string driveLetter);

        string SecureContainerDrive { get; }

        string SecureContainerFolder { get; }

        string GetApplicationDataFolder();

        string GetAppDataFilePathWithoutExtension(string folder = "");

        bool IsBooterPreDesktopEditVersion();

        void Load();

        System.Threading.Tasks.Task Save();

        ulong MinHddFreeSpace { get; }

        /// <summary>
        /// One extension is added to all cached files to prevent them from uploading
        /// </summary>
        string CacheExtension { get; }

        /// <summary>
        /// Extension for implicitly synchronized folders config file
        /// </summary>
        string FoldersConfigExtension { get; }

        /// <summary>
        /// Extension for profile config file
        /// </summary>
        string ProfileConfigExtension { get; }

        /// <summary>
        /// Delimiters for top shared folder used by older versions.
        /// </summary>
        string OldSharedByLeft { get; }

        /// <summary>
        /// The old right delimiter, paired with OldSharedByLeft when stored paths are renamed.
        /// </summary>
        string OldSharedByRight { get; }

        /// <summary>
        /// Delimiters for top shared folder.
        /// </summary>
        string SharedByLeft { get; }

        /// <summary>
        /// The current right delimiter, appended after the email in generated shared folder names.
        /// </summary>
        string SharedByRight { get; }

        Severity LogSeverity { get; set; }

        string CurrentVersion { get; set; }

        /// <summary>
        /// /This is the Path for the Bootable BridafenEdit.exe file that our bootable BridafenEdit loads into
        /// </summary>
        string BooterPath { get; set; }

        bool ProxyCheck { get; set; }

        string ProxyServer { get; set; }

        string ProxyPort { get; set; }

        string ProxyUserName { get; set; }

        string ProxyPassword { get; set; }

        ProxyType ProxyType { get; set; }

        bool SystemStartupCheck { get; set; }

        bool DesktopNotifyCheck { get; set; }

        /// <summary>
        /// Largest log file size before rolling over.
        /// </summary>
        long LogFileSise { get; set; }

        int MaxLogDaysSaved { get; set; }

        string Image1 { get; set; }

        DateTime CheckUpdate { get; set; }

        string Guid { get; set; }

        string PsL10NPrefix { get; set; }

        string PsL10NSuffix { get; set; }

        string SecurityProtocols { get; set; }

        // Used by SyncIt.
        IndependentFeaturesVM IndependentFeaturesVM { get; }

        /// <summary>
        /// The signed-in user, null when nobody is signed in.
        /// </summary>
        string CurrentUser { get; }

        void ReCheckCurrentUserConfiguration(string currentUser);

        /// <summary>
        /// The root the sync works on: the sync folder, or the secure container drive ("S:\").
        /// </summary>
        string TargetFolders { get; set; }

        string CurrentUserEmail { get; set; }

        bool RememberPassword { get; set; }

        /// <summary>
        /// The folder of the current version's files (an update is extracted there).
        /// </summary>
        string ApplicationTemporaryPath { get; }

        string ProtocolLink { get; }

        int FullResetCount { get; set; }

        bool WipeDevice { get; set; }

        ShellExtenstions ShellExtenstions { get; set; }

        /// <summary>
        /// True when the sync folder is the default one.
        /// </summary>
        bool IsUserSyncFolder { get; }

        #region Constants

        /// <summary>
        /// Hours until the suspension of the recurrent message expires
        /// </summary>
        int RecurrentMessageHoursToExpireSuspension { get; }

        /// <summary>
        /// Times to show the recurrent message
        /// </summary>
        int RecurrentMessageTimesToShow { get; }

        /// <summary>
        /// Disable the auto update feature - BridafenEdit will not automaticaly check for newer version of itself for updates
        /// </summary>
        bool DisableBridafenAutoUpdate { get; }

        /// <summary>
        /// Add the enterprise configuration controls including the URL text box and about screen changes
        /// </summary>
        bool EnterpriseConfiguration { get; }

        bool ShowNoConnectionMessageBox { get; set; }

        /// <summary>
        /// Null while it is not yet known whether this run follows an update.
        /// </summary>
        bool? IsFirstRunAfterUpdate { get; set; }

        bool IsShutDownCorrectly { get; set; }

        #endregion
    }
}
