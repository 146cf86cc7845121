/*
 * Holds the user configuration that XmlSerializer reads and writes under a UserConfig root
 * element. The public fields and the SendFileSettings property become XML elements. The field
 * initializers and the constructor supply the values an instance starts with before any XML is
 * applied.
 */
namespace Gallerel.Components
{
    using System;
    using System.Xml.Serialization;

    using Gallerel.Sync.Common;

    /// <summary>
    ///     Serialization class for User Config
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = @"UserConfig")]
    public class ConfigurationData
    {
        #region Constructor

        /// <summary>
        ///     Initializes a new instance of the <see cref="ConfigurationData" /> class.
        /// </summary>
        public ConfigurationData()
        {
            // XmlSerializer builds instances through this parameterless constructor, so a
            // deserialized object also starts with a SendFileSettings instance already assigned.
            SendFileSettings = new SendFileSettings();
        }

        #endregion

        #region Constants

        /// <summary>
        /// Const members are not instance data, so the serializer never writes them; this value
        /// only seeds LogFileSise below.
        /// </summary>
        internal const long DefaultLogFileSise = 20480000;

        /// <summary>
        /// Starting value for MaxSizeToSend.
        /// </summary>
        internal const long Gb4 = 4294967000;

        /// <summary>
        /// Starting value for MaxLogDaysSaved.
        /// </summary>
        internal const int DefaultMaxDaysForLogFile = 5;

        #endregion

        #region Properties

        public Severity LogSeverity = Severity.Info;

        public ulong SecureContainerSize;

        public int Timeout = 300000;

        public int SecondsToWaitForNetwork = 45;

        public int ReadWriteTimeout = 900000;

        public string User = string.Empty;

        public string Device = string.Empty;

        public string DriveLetterToStartSearchWith = "F";

        public string Auth = string.Empty;

        public string UserClientId = string.Empty;

        public bool AutoSync;

        public double PollInterval = 0.5;

        public double DefaultPollInterval = 1;

        public string SyncFolder;

        public double PollIntervalMax = 16;

        public double PollIncreaseRate = 1.3;

        /// <summary>
        /// Starts at DateTime.MaxValue, the latest representable time, until another value is
        /// assigned or read from the file.
        /// </summary>
        public System.DateTime NextScheduleSyncNow = DateTime.MaxValue;

        public int MaxRetires = 5;

        public DateTime CheckUpdate;

        public long MaxSizeToSend = Gb4;

        public bool SystemStartupCheck = true;

        public bool DesktopNotifyCheck = true;

        public string CurrentVersion = string.Empty;

        public string BooterPath = string.Empty;

        public string ProxyCheck = "unchecked";

        public int MaxLogDaysSaved = DefaultMaxDaysForLogFile;

        public double AutoSyncSchedulePoll = 1;

        public long LogFileSise = DefaultLogFileSise;

        public string ProxyUsername = string.Empty;

        public string ProxyServer = string.Empty;

        public string ProxyPort = string.Empty;

        public string ProxyPassword = string.Empty;

        public string ProxyType = string.Empty;

        public SendFileSettings SendFileSettings { get; set; }

        public string PsL10NPrefix;

        public string PsL10NSuffix;

        public string SecurityProtocols;

        public bool ShowNoConnectionMessageBox;

        /// <summary>
        /// Nullable, so an instance keeps null until a value is assigned, which is distinct from an
        /// explicit true or false.
        /// </summary>
        public bool? IsFirstRunAfterUpdate = null;

        public bool IsShutDownCorrectly = true;

        public string CurrentUserEmail;

        public bool RememberPassword;

        public int FullResetCount;

        public bool WipeDevice;

        /// <summary>
        /// Created here, like SendFileSettings, so the object exists on a new instance before any
        /// XML is read.
        /// </summary>
        public ShellExtenstions ShellExtenstions = new ShellExtenstions();
        #endregion
    }
}
