/*
 * Holds the application's settings in a ConfigurationData object that is read from and written to
 * XML, with registry values layered on top. Load tries the file at the given path, then a
 * same-named file under the machine-wide common application data folder, then applies Group Policy
 * values and finally the per-user sync-point registry values, so later steps override earlier
 * ones. Most properties forward to the data object and validate or normalize on set, quietly
 * ignoring or replacing bad input instead of throwing. Save serializes the data under an async
 * lock shared by all instances, then writes the registry-only values back. Path helpers build
 * working paths from the sync folder, an optional secure container folder and the branding names.
 */
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.Utilities.Threading;
using Microsoft.Win32;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Gallerel.Components
{
    /// <summary>
    /// The branding strings, file path and save lock are static, so every instance shares them, and
    /// the most recently constructed instance decides which file and registry keys all instances
    /// use.
    /// </summary>
    public class Configuration : IConfiguration
    {
        //properties
        private ConfigurationData _configurationData;

        //read from registry
        private bool? _isBooterPreDesktopEditVersion;

        /// <summary>
        /// Not part of ConfigurationData, so it never reaches the XML file. LoadSyncPointRegistry
        /// replaces it from the registry, and a missing value falls back to "1000" through the
        /// AppId setter.
        /// </summary>
        private string _appId = "1000";

        /// <summary>
        /// Like _image1, this lives only in the registry (value "GUID" here, "Token" for _image1).
        /// It is read by LoadSyncPointRegistry and written by SaveSyncPointRegistry, and stays null
        /// until the first registry load.
        /// </summary>
        private string _guid;
        private string _image1;

        //save/load
        private static readonly AsyncLock Lock = new AsyncLock();
        /// <summary>
        /// Static and assigned by each constructor; the static helpers GetSyncPointKey and
        /// CompanyFolder read it, so they always see the branding of the last instance built.
        /// </summary>
        private static IBrandableStrings _brandable;
        /// <summary>
        /// Every Save writes here, even when Load read the common application data copy instead.
        /// </summary>
        private static string _filePath;
        /// <summary>
        /// Only the file name is kept, for looking up a same-named file under common application
        /// data.
        /// </summary>
        private static string _fileName;

        /// <summary>
        /// The two defaults set here apply to the fresh ConfigurationData only. If Load then
        /// deserializes a file, that object replaces it and the file's values win. Wrapped registry
        /// exceptions from Load propagate out of the constructor.
        /// </summary>
        public Configuration(IBrandableStrings brandable, string filePath)
        {
            // Whitespace is rejected as well as null or empty, before any static state is
            // overwritten.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new NoNullAllowedException(filePath);
            }

            _configurationData = new ConfigurationData();
            _brandable = brandable;
            _filePath = filePath;
            _fileName = Path.GetFileName(_filePath);
            LogSeverity = Severity.Low;
            DesktopNotifyCheck = true;
            Load();
        }

        /// <summary>
        /// The steps run in a fixed order: XML, then Group Policy, then sync-point registry values.
        /// Policy can therefore fill a blank Auth and override the drive letter, and the registry
        /// step sets AppId, Image1 and Guid last. If neither file exists, the in-memory data and
        /// EnterpriseConfiguration keep their previous values.
        /// </summary>
        public void Load()
        {
            if (File.Exists(_filePath))
            {
                LoadConfigurationXml(_filePath);
                // A file at the given path counts as a non-enterprise configuration, even when
                // deserializing it failed and defaults were substituted.
                EnterpriseConfiguration = false;
            }
            else
            {
                LoadFromCommonApplicationData();
            }
            LoadGroupPolicies();
            LoadSyncPointRegistry();
        }

        private void LoadFromCommonApplicationData()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var path = Path.Combine(appData, Path.Combine(_brandable.CompanyName, _brandable.ProductName), _fileName);
            if (File.Exists(path))
            {
                Trace.WriteLine(string.Format("Loading configuration from Common ApplicationData '{0}'", path));
                LoadConfigurationXml(path);
                EnterpriseConfiguration = true;
            }
        }

        /// <summary>
        /// Any failure, such as an unreadable file, malformed XML or an exception thrown by a
        /// Loaded handler (which runs inside the try), is traced and replaced by a default
        /// ConfigurationData. Nothing escapes this method.
        /// </summary>
        private void LoadConfigurationXml(string filePath)
        {
            try
            {
                var serializer = new XmlSerializer(typeof (ConfigurationData));
                using (var reader = new StreamReader(filePath))
                {
                    _configurationData = (ConfigurationData) serializer.Deserialize(reader);
                    // Raised after the data object is swapped but before Load applies policies and
                    // registry values, so handlers see file values only.
                    Loaded();
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
                _configurationData = new ConfigurationData();
            }
        }

        /// <summary>
        /// The static lock serializes saves from every instance. XmlTextWriter truncates and
        /// rewrites the whole file at _filePath. The registry write runs afterwards, still inside
        /// the lock, and its wrapped exceptions reach the awaiting caller.
        /// </summary>
        public async Task Save()
        {
            using (await Lock.LockAsync())
            {
                var serializer = new XmlSerializer(typeof (ConfigurationData));
                using (var writer = new XmlTextWriter(_filePath, Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    serializer.Serialize(writer, _configurationData);
                }

                SaveSyncPointRegistry();
            }
        }

        public bool IsBooterPreDesktopEditVersion()
        {
            if (!_isBooterPreDesktopEditVersion.HasValue)
            {
                _isBooterPreDesktopEditVersion = false; // Default
                if (!string.IsNullOrWhiteSpace(BooterPath))
                {
                    try
                    {
                        var fileVersionInfo = FileVersionInfo.GetVersionInfo(BooterPath);
                        var version = fileVersionInfo.FileVersion;
                        if (!string.IsNullOrWhiteSpace(version))
                        {
                            int firstNumber;
                            if (int.TryParse(version[0].ToString(), out firstNumber))
                            {
                                // Setting to determine if we need to also match Desktop Sync status
                                if (firstNumber < 3)
                                {
                                    _isBooterPreDesktopEditVersion = true;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return _isBooterPreDesktopEditVersion.Value;
        }

        #region propertes

        public Severity LogSeverity
        {
            get { return _configurationData.LogSeverity; }
            set { _configurationData.LogSeverity = value; }
        }

        public int Timeout
        {
            get { return _configurationData.Timeout; }
            set
            {
                // Zero, negative and unchanged values are ignored without error, so a positive
                // stored timeout stays positive.
                if (_configurationData.Timeout != value && value > 0)
                    _configurationData.Timeout = value;
            }
        }

        public int SecondsToWaitForNetwork
        {
            get { return _configurationData.SecondsToWaitForNetwork; }
            set
            {
                // Requires at least 2 seconds; a value of 1 is ignored just like 0 or a negative
                // value.
                if (_configurationData.SecondsToWaitForNetwork != value && value > 1)
                {
                    _configurationData.SecondsToWaitForNetwork = value;
                }
            }
        }

        public int ReadWriteTimeout
        {
            get { return _configurationData.ReadWriteTimeout; }
            set
            {
                // Same rule as Timeout: only positive values that differ from the current one are
                // stored.
                if (_configurationData.ReadWriteTimeout != value && value > 0)
                    _configurationData.ReadWriteTimeout = value;
            }
        }

        public ulong SecureContainerSize
        {
            get
            {
                // The getter repairs the stored value. Anything below MinHddFreeSpace (200 MB) is
                // replaced by 20 GiB when IoUtils.IsWindows7() is true, otherwise 100 GiB, and the
                // next Save persists the repaired value. The setter does not validate, so the
                // repair happens on the next read.
                if (_configurationData.SecureContainerSize < MinHddFreeSpace)
                {
                    // 20 × 1024³ = 21,474,836,480 bytes; 100 × 1024³ = 107,374,182,400 bytes.
                    _configurationData.SecureContainerSize = IoUtils.IsWindows7() ? 20UL * 1024UL * 1024UL * 1024UL : 100UL * 1024UL * 1024UL * 1024UL;
                }
                return _configurationData.SecureContainerSize;
            }
            set { _configurationData.SecureContainerSize = value; }
        }

        public string User
        {
            get { return _configurationData.User; }
            // Null or whitespace is stored as an empty string, so after any set readers get empty
            // rather than null.
            set { _configurationData.User = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        public string Device
        {
            get { return _configurationData.Device; }
            set
            {
                // The comparison uses the raw value, so setting null over an empty value still
                // passes it and stores empty again.
                if (_configurationData.Device != value)
                {
                    _configurationData.Device = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
                }
            }
        }

        public string SyncFolder
        {
            get { return _configurationData.SyncFolder; }
            set
            {
                // SyncFolderChanged fires on every set, including unchanged or null values. Unlike
                // most string properties here, the value is not normalized.
                _configurationData.SyncFolder = value;
                SyncFolderChanged();
            }
        }

        public string DriveLetterToStartSearchWith
        {
            get { return _configurationData.DriveLetterToStartSearchWith; }
            set
            {
                // Only the first character is kept, so "D:\" is stored as "D". Blank values are
                // ignored rather than clearing the setting.
                if (!string.IsNullOrWhiteSpace(value) && _configurationData.DriveLetterToStartSearchWith != value)
                {
                    // Just store the drive letter
                    _configurationData.DriveLetterToStartSearchWith = value[0].ToString();
                }
            }
        }

        public string SyncLocation
        {
            get
            {
                // A secure container folder set through SetSecureContainerFolders takes precedence
                // over SyncFolder; clearing it to empty falls back to SyncFolder.
                if (!string.IsNullOrWhiteSpace(SecureContainerFolder))
                {
                    return SecureContainerFolder;
                }
                return _configurationData.SyncFolder;
            }
        }

        public string GetTempSyncLocation(string syncLocation)
        {
            // Builds a sibling of the given folder: "C:\Users\a\Sync" gives
            // "C:\Users\a\$_Sync_Temp". The input needs a parent directory; for a drive root,
            // Directory.GetParent returns null and reading FullName throws.
            string fullPath = Directory.GetParent(syncLocation).FullName;
            string dirName = Path.GetFileName(syncLocation);
            return Path.Combine(fullPath, "$_" + dirName + "_Temp");
        }

        public string DefaultSyncFolder
        {
            get
            {
                // For example <UserProfile>\<CompanyName>\<ProductName>, built by plain
                // concatenation with the platform separator.
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) +
                       Path.DirectorySeparatorChar +
                       CompanyPlusProductNamePathEnding();
            }
        }

        public string Auth
        {
            get { return _configurationData.Auth; }
            set
            {
                if (_configurationData.Auth != value)
                {
                    _configurationData.Auth = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
                    // The event receives the raw value: "  " is stored as empty but raised as "
                    // ". Clearing a non-null value to null stores empty and raises nothing.
                    if (value != null) AuthChanged(value);
                }
            }
        }

        public string UserClientId
        {
            get { return _configurationData.UserClientId; }
            set
            {
                if (_configurationData.UserClientId != value)
                {
                    _configurationData.UserClientId = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
                }
            }
        }

        public double PollInterval
        {
            get { return _configurationData.PollInterval; }
            set
            {
                // With PollIntervalMax 10, both 0.1 and 9.99 are accepted, while 10 and 0.05 are
                // ignored. A value within ConfigurationConstants.Tolerance of the current one
                // counts as unchanged. Lowering PollIntervalMax later does not clamp an already
                // stored PollInterval.
                if (Math.Abs(_configurationData.PollInterval - value) > ConfigurationConstants.Tolerance && (value >= 0.1 && value < PollIntervalMax))
                {
                    _configurationData.PollInterval = value;
                }
            }
        }

        public double DefaultPollInterval
        {
            get { return _configurationData.DefaultPollInterval; }
            set
            {
                // Unlike PollInterval, the lower bound is exclusive here, so exactly 0.1 is
                // ignored.
                if (Math.Abs(_configurationData.DefaultPollInterval - value) > ConfigurationConstants.Tolerance && (value > 0.1 && value < PollIntervalMax))
                {
                    _configurationData.DefaultPollInterval = value;
                }
            }
        }

        public double PollIntervalMax
        {
            get { return _configurationData.PollIntervalMax; }
            set
            {
                // Only values above 1.0 that differ beyond the tolerance are kept, so the maximum
                // cannot drop to 1 or below.
                if ((Math.Abs(_configurationData.PollIntervalMax - value) > ConfigurationConstants.Tolerance) && value > 1.0)
                {
                    _configurationData.PollIntervalMax = value;
                }
            }
        }

        public double PollIncreaseRate
        {
            get { return _configurationData.PollIncreaseRate; }
            set
            {
                // Only rates strictly between 1.001 and 3 are stored; for example 1.5 is kept,
                // while 1.0 and 3 are ignored.
                if (Math.Abs(_configurationData.PollIncreaseRate - value) > ConfigurationConstants.Tolerance && value > 1.001 && value < 3)
                {
                    _configurationData.PollIncreaseRate = value;
                }
            }
        }

        /// <summary>
        /// Events start with an empty delegate, so raising them needs no null check even with no
        /// subscribers.
        /// </summary>
        public event Action<DateTime> NextScheduleSyncNowUpdateChanged = delegate { };

        public DateTime NextScheduleSyncNow
        {
            get { return _configurationData.NextScheduleSyncNow; }
            set
            {
                // The event fires only when the time actually changes.
                if (_configurationData.NextScheduleSyncNow != value)
                {
                    _configurationData.NextScheduleSyncNow = value;
                    NextScheduleSyncNowUpdateChanged(_configurationData.NextScheduleSyncNow);
                }
            }
        }

        public bool AutoSync
        {
            get { return _configurationData.AutoSync; }
            set { _configurationData.AutoSync = value; }
        }

        public double AutoSyncSchedulePoll
        {
            get { return _configurationData.AutoSyncSchedulePoll; }
            set
            {
                try
                {
                    _configurationData.AutoSyncSchedulePoll = value;
                    // Setting 6 at 09:00 schedules the next sync for 15:00 on the same day. Unlike
                    // the NextScheduleSyncNow setter, the event here fires even when the time is
                    // unchanged.
                    _configurationData.NextScheduleSyncNow = DateTime.Now.AddHours(Convert.ToDouble(_configurationData.AutoSyncSchedulePoll));
                    NextScheduleSyncNowUpdateChanged(_configurationData.NextScheduleSyncNow);
                }
                catch
                {
                    // Reached when adding the hours leaves the DateTime range, such as with a very
                    // large value. The poll resets to 1 hour and the schedule moves to
                    // DateTime.MaxValue, without raising the event.
                    _configurationData.AutoSyncSchedulePoll = 1;
                    _configurationData.NextScheduleSyncNow = DateTime.MaxValue;
                }
            }
        }

        public string AppId
        {
            get { return _appId; }
            // Blank input restores the built-in "1000", which is how a missing registry value is
            // handled during load.
            set { _appId = string.IsNullOrWhiteSpace(value) ? "1000" : value; }
        }

        public void CalculateNextSyncTime()
        {
            // Goes through the NextScheduleSyncNow setter, so subscribers hear about it only if
            // the time changes. With AutoSync off, the schedule becomes DateTime.MaxValue, the
            // latest representable time.
            if (AutoSync)
            {
                NextScheduleSyncNow = DateTime.Now.AddHours(AutoSyncSchedulePoll);
                Trace.WriteLine("Next Scheduled Sync: " + NextScheduleSyncNow.ToString("G"));
                return;
            }

            NextScheduleSyncNow = DateTime.MaxValue;
        }

        public int MaxRetires
        {
            get { return _configurationData.MaxRetires; }
            set
            {
                if (_configurationData.MaxRetires != value)
                {
                    // Zero is allowed; any negative value becomes 5.
                    _configurationData.MaxRetires = (0 <= value) ? (value) : (5);
                }
            }
        }

        public DateTime CheckUpdate
        {
            get { return _configurationData.CheckUpdate; }
            set { _configurationData.CheckUpdate = value; }
        }

        public bool SystemStartupCheck
        {
            get { return _configurationData.SystemStartupCheck; }
            set { _configurationData.SystemStartupCheck = value; }
        }

        public bool DesktopNotifyCheck
        {
            get { return _configurationData.DesktopNotifyCheck; }
            set { _configurationData.DesktopNotifyCheck = value; }
        }

        public string CurrentVersion
        {
            get { return _configurationData.CurrentVersion; }
            set { _configurationData.CurrentVersion = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        public bool ProxyCheck
        {
            // Stored as text: the getter is true only for exactly "checked", compared
            // case-sensitively, and the setter writes "checked" or "unchecked".
            get { return _configurationData.ProxyCheck.Equals("checked", StringComparison.InvariantCulture); }
            set { _configurationData.ProxyCheck = (value) ? "checked" : "unchecked"; }
        }

        public string BooterPath
        {
            get { return _configurationData.BooterPath; }
            set { _configurationData.BooterPath = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        public string ProxyServer
        {
            get { return _configurationData.ProxyServer; }
            set { _configurationData.ProxyServer = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        public string ProxyPort
        {
            get { return _configurationData.ProxyPort; }
            set { _configurationData.ProxyPort = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        public string ProxyUserName
        {
            get { return _configurationData.ProxyUsername; }
            set { _configurationData.ProxyUsername = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        public string ProxyPassword
        {
            get { return _configurationData.ProxyPassword; }
            set { _configurationData.ProxyPassword = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        public ProxyType ProxyType
        {
            get
            {
                // A blank stored value is written back as "Auto". Parsing ignores case, and
                // unparseable text reads as Auto without being rewritten.
                if (string.IsNullOrWhiteSpace(_configurationData.ProxyType))
                {
                    _configurationData.ProxyType = ProxyType.Auto.ToString();
                }
                ProxyType type;
                return !Enum.TryParse(_configurationData.ProxyType, true, out type) ? ProxyType.Auto : type;
            }
            set { _configurationData.ProxyType = value.ToString(); }
        }

        public long LogFileSise
        {
            get { return _configurationData.LogFileSise; }
            set
            {
                if (value != _configurationData.LogFileSise)
                {
                    // Values below ConfigurationConstants.MinLogFileSise are replaced by the
                    // default size rather than ignored.
                    _configurationData.LogFileSise = (value < ConfigurationConstants.MinLogFileSise) ? ConfigurationData.DefaultLogFileSise : (value);
                }
            }
        }

        public int MaxLogDaysSaved
        {
            get { return _configurationData.MaxLogDaysSaved; }
            // Zero or negative values are replaced by the default number of days.
            set { _configurationData.MaxLogDaysSaved = (value < 1) ? ConfigurationData.DefaultMaxDaysForLogFile : value; }
        }

        public event Action<string> AuthChanged = delegate { };

        [XmlIgnore]
        public string Image1
        {
            get { return _image1; }
            set { _image1 = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        [XmlIgnore]
        public string Guid
        {
            get { return _guid; }
            set { _guid = string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
        }

        public string GetRevInfoStylePath(string fullPath)
        {
            // "C:\S\a\b.txt" with SyncLocation "C:\S" gives "a\b.txt". Replace is case-sensitive
            // and removes every occurrence. Paths outside the location come back unchanged.
            // Separators are given in the rev-info form (RevInfoHelper), which they already are on Windows.
            return string.IsNullOrWhiteSpace(fullPath) ? fullPath : fullPath.Replace(SyncLocation + Path.DirectorySeparatorChar, string.Empty)
                .Replace(Path.DirectorySeparatorChar, Sync.Common.Utilities.RevInfoHelper.DirectorySeparatorChar);
        }

        public string GetFullPath(RevInfo folderRevInfo) { return GetFullPath(folderRevInfo.Path); }

        /// <summary>
        /// Path.Combine joins the parts: with SyncLocation "C:\S", "a\b.txt" gives "C:\S\a\b.txt".
        /// A rooted argument is returned unchanged.
        /// </summary>
        public string GetFullPath(string revInfoStylePath) { return Path.Combine(SyncLocation, revInfoStylePath); }

        public long MaxSizeToSend
        {
            get { return _configurationData.MaxSizeToSend; }
            set
            {
                if (_configurationData.MaxSizeToSend != value)
                {
                    // Zero or negative values become ConfigurationData.Gb4 instead of being
                    // ignored.
                    _configurationData.MaxSizeToSend = (0 < value) ? value : ConfigurationData.Gb4;
                }
            }
        }

        public string CompanyPlusProductNamePathEnding()
        {
            // Produces "<CompanyName>\<ProductName>" on Windows; both DefaultSyncFolder and the
            // common application data lookup rely on this layout.
            return CompanyFolder + Path.DirectorySeparatorChar + ProductFolder;
        }

        [XmlIgnore]
        public string ProductFolder
        {
            get { return _brandable.ProductName; }
        }

        [XmlIgnore]
        private static string CompanyFolder
        {
            get { return _brandable.CompanyName; }
        }

        public string GetApplicationDataFolder()
        {
            // The per-user data folder from IoUtils plus <CompanyName>\<ProductName>;
            // ApplicationTemporaryPath builds on it.
            return Path.Combine(IoUtils.GetApplicationDataFolder(), Path.Combine(_brandable.CompanyName, _brandable.ProductName));
        }

        #endregion

        //This would not match what syncstate is using. It is a convenience method.
        public string GetAppDataFilePathWithoutExtension(string folder = "")
        {
            // A blank folder defaults to SyncFolder, so the hash follows the current sync folder.
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = SyncFolder;
            }
            string cacheLoc = Path.Combine(IoUtils.GetApplicationDataFolder(), Path.Combine(_brandable.CompanyName, _brandable.ProductName));
            string md5Hash = Cryptography.GetMd5(Encoding.UTF8.GetBytes(folder));
            return Path.Combine(cacheLoc, string.Format("{0}_{1}_{2}", User, Auth, md5Hash));
        }

        #region registry

        /// <summary>
        /// Returns the HKLM policy key, opened read-only, when it exists and checkPolicies is true,
        /// and sets isPolicy. Otherwise it opens the writable per-user key, creating it if absent.
        /// Any registry exception is wrapped.
        /// </summary>
        private static RegistryKey GetSyncPointKey(bool checkPolicies, out bool isPolicy)
        {
            RegistryKey rk = null;

            isPolicy = false;
            try
            {
                if (checkPolicies)
                {
                    rk = Registry.LocalMachine.OpenSubKey("Software\\Policies\\Gallerel\\bridafen\\Syncpoints\\" + _brandable.ProductName, false);
                    isPolicy = true;

                }
                if (rk == null)
                {
                    // Also reached when checkPolicies is true but the HKLM key is missing, so both
                    // of a caller's calls can return separate handles to the same per-user key.
                    rk = Registry.CurrentUser.OpenSubKey("Software\\Gallerel\\bridafen\\Syncpoints\\" + _brandable.ProductName, true);
                    if (rk == null)
                    {
                        rk = Registry.CurrentUser.CreateSubKey("Software\\Gallerel\\bridafen\\Syncpoints\\" + _brandable.ProductName);
                    }
                    isPolicy = false;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("GetSyncPointKey", ex);
            }

            return rk;
        }

        private void SaveSyncPointRegistry()
        {
            bool loadPolicies;
            bool loadRegistry;
            RegistryKey policies = GetSyncPointKey(true, out loadPolicies);
            RegistryKey registry = GetSyncPointKey(false, out loadRegistry);
            try
            {
                // When no policy key exists, policies is the writable per-user key, so AuthServer
                // and AppId are written there; a real policy key is read-only and is skipped.
                if (policies != null && !loadPolicies)
                {
                    policies.SetValue("AuthServer", Auth);
                    policies.SetValue("AppId", AppId);
                }
                if (registry != null)
                {
                    // These are null only if no registry load has set them; the setters otherwise
                    // normalize them to empty strings.
                    if (Image1 != null)
                    {
                        registry.SetValue("Token", Image1);
                    }
                    if (Guid != null)
                    {
                        registry.SetValue("GUID", Guid);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SaveSyncPointRegistry error", ex);
            }
            finally
            {
                if (policies != null) policies.Close();
                if (registry != null) registry.Close();
            }
        }

        private void LoadSyncPointRegistry()
        {
            bool loadPolicies;
            bool loadRegistry;
            RegistryKey policies = GetSyncPointKey(true, out loadPolicies);
            RegistryKey registry = GetSyncPointKey(false, out loadRegistry);
            try
            {
                // policies may be the per-user key when no policy key exists, so AppId comes from
                // whichever key GetSyncPointKey returned. A missing value yields null, which the
                // setter turns into "1000". A non-string value fails the cast and is wrapped
                // below.
                if (policies != null)
                {
                    AppId = (string)policies.GetValue("AppId");
                }
                if (registry != null)
                {
                    // Missing values become empty strings through the Image1 and Guid setters.
                    Image1 = (string)registry.GetValue("Token");
                    Guid = (string)registry.GetValue("GUID");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("LoadSyncPointRegistry error", ex);
            }
            finally
            {
                if (policies != null) policies.Close();
                if (registry != null) registry.Close();
            }
        }

        private void LoadGroupPolicies()
        {
            //server & auth from policies
            try
            {
                // This is a separate HKLM policy key from the sync-point key used by
                // GetSyncPointKey, and it is only read.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Policies\\Gallerel\\" + _brandable.ProductName, false);
                if (rk != null)
                {
                    object obj = rk.GetValue("DisableBridafenAutoUpdate");
                    if (obj != null)
                    {
                        // The value must be a DWORD: any nonzero number sets
                        // DisableBridafenAutoUpdate, and any other registry type fails the cast
                        // and is rethrown wrapped.
                        var value = (int)obj;
                        DisableBridafenAutoUpdate = !(0 == value);
                    }

                    // Policy supplies the server only when the file left Auth blank, so a
                    // configured value wins. The assignment also raises AuthChanged.
                    if (string.IsNullOrWhiteSpace(Auth))
                    {
                        obj = rk.GetValue("BridafenServer");
                        if (obj != null)
                        {
                            Auth = (string)obj;
                        }
                    }

                    obj = rk.GetValue("DriveLetterToStartSearchWith");
                    if (obj != null)
                    {
                        // The drive letter always comes from policy when present, subject to the
                        // setter keeping only its first character.
                        DriveLetterToStartSearchWith = (string)obj;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("LoadGroupPolicies error", ex);
            }
        }

        #endregion

        #region IConfiguration

        public string CacheExtension
        {
            // Fixed values returned to IConfiguration callers; they are not stored in the XML file
            // and cannot be changed by configuration.
            get { return ".cache"; }
        }

        public string FoldersConfigExtension
        {
            get { return ".folders.config"; }
        }

        public string ProfileConfigExtension
        {
            get { return ".profile.config"; }
        }

        public string OldSharedByLeft
        {
            get { return "[Shared by "; }
        }

        public string OldSharedByRight
        {
            get { return "]"; }
        }

        public string SharedByLeft
        {
            get { return "(Shared by "; }
        }

        public string SharedByRight
        {
            get { return ")"; }
        }

        [XmlIgnore]
        public string SecureContainerFolder { get; private set; }
        /// <summary>
        /// Setting this directly does not update SecureContainerFolder; SetSecureContainerFolders
        /// sets both.
        /// </summary>
        public string SecureContainerDrive { get; set; }
        /// <summary>
        /// With "E:\", the drive becomes "E:\" and the folder "E:\&lt;ProductName&gt;", which
        /// SyncLocation then returns. A blank argument clears both, so SyncLocation falls back to
        /// SyncFolder.
        /// </summary>
        public void SetSecureContainerFolders(string driveLetter)
        {
            if (string.IsNullOrWhiteSpace(driveLetter))
            {
                SecureContainerDrive = string.Empty;
                SecureContainerFolder = string.Empty;
                return;
            }
            SecureContainerDrive = driveLetter;
            SecureContainerFolder = Path.GetFullPath(Path.Combine(driveLetter, _brandable.ProductName));
        }

        public string PsL10NPrefix
        {
            get { return _configurationData.PsL10NPrefix; }
            set { _configurationData.PsL10NPrefix = value; }
        }

        public string PsL10NSuffix
        {
            get { return _configurationData.PsL10NSuffix; }
            set { _configurationData.PsL10NSuffix = value; }
        }

        public SendFileSettings SendFileSettings
        {
            get { return _configurationData.SendFileSettings; }
            set { _configurationData.SendFileSettings = value; }
        }

        public ulong MinHddFreeSpace
        {
            // 200 × 1024 × 1024 = 209,715,200 bytes; SecureContainerSize reads below this are
            // treated as unset.
            get { return 200L * 1024 * 1024; } //200 MB
        }

        public string SecurityProtocols
        {
            get
            {
                // The getter repairs the stored text, and Save then persists the repair. Blank
                // text, text that does not parse, or a value that includes Ssl3 is replaced by the
                // default of Tls, Tls11 and Tls12. For example, "Tls12" stays, while "Ssl3, Tls12"
                // becomes "Tls, Tls11, Tls12".
                if (string.IsNullOrWhiteSpace(_configurationData.SecurityProtocols))
                {
                    Trace.WriteLine(String.Format("SecurityProtocols from the configuration file is empty. Default settings '{0}' will be used.", DefaultSecurityProtocols()));
                    _configurationData.SecurityProtocols = DefaultSecurityProtocols().ToString();
                }
                else
                {
                    SecurityProtocolType protocols;
                    if (!Enum.TryParse(_configurationData.SecurityProtocols, true, out protocols))
                    {
                        Trace.WriteLine(String.Format("Warning !!! Parsing of SecurityProtocols from the configuration file '{0}' has failed. Default settings '{1}' will be used.", 
                            _configurationData.SecurityProtocols, DefaultSecurityProtocols()));
                        _configurationData.SecurityProtocols = DefaultSecurityProtocols().ToString();
                    }
                    else if (protocols.HasFlag(SecurityProtocolType.Ssl3))
                    {
                        Trace.WriteLine(String.Format("Error !!! The SecurityProtocols setting {0} has the unsecured  value Ssl3! Default settings '{1}' will be used.",
                            _configurationData.SecurityProtocols, DefaultSecurityProtocols()));
                        _configurationData.SecurityProtocols = DefaultSecurityProtocols().ToString();
                    }
                }
                return _configurationData.SecurityProtocols;
            }
            set
            {
                SecurityProtocolType protocols;
                // The setter accepts any text that parses, even text including Ssl3; that value is
                // only replaced on the next read through the getter.
                if (string.IsNullOrWhiteSpace(value) || !Enum.TryParse(value, true, out protocols))
                {
                    _configurationData.SecurityProtocols = DefaultSecurityProtocols().ToString();
                    return;
                }
                _configurationData.SecurityProtocols = value;
            }
        }

        private static SecurityProtocolType DefaultSecurityProtocols()
        {
            // The flags enum formats as "Tls, Tls11, Tls12", which is the text stored whenever the
            // default is applied.
            return SecurityProtocolType.Tls | 
                SecurityProtocolType.Tls11 | 
                SecurityProtocolType.Tls12;
        }

        public int RecurrentMessageHoursToExpireSuspension
        {
            // Fixed values, not read from the configuration file.
            get { return 8; }
        }

        public int RecurrentMessageTimesToShow
        {
            get { return 4; }
        }

        /// <summary>
        /// Set only by LoadGroupPolicies when the policy value exists, so a later Load without that
        /// value keeps the previous setting.
        /// </summary>
        public bool DisableBridafenAutoUpdate { get; private set; }
        
        public event Action SyncFolderChanged = delegate { };
        public event Action Loaded = delegate { };

        /// <summary>
        /// True only when the common application data copy was loaded, and false when the file at
        /// the configured path was found.
        /// </summary>
        public bool EnterpriseConfiguration { get; private set; }

        public bool ShowNoConnectionMessageBox
        {
            get { return _configurationData.ShowNoConnectionMessageBox; }
            set { _configurationData.ShowNoConnectionMessageBox = value; }
        }

        public bool? IsFirstRunAfterUpdate
        {
            get { return _configurationData.IsFirstRunAfterUpdate; }
            set { _configurationData.IsFirstRunAfterUpdate = value; }
        }

        public bool IsShutDownCorrectly
        {
            get { return _configurationData.IsShutDownCorrectly; }
            set { _configurationData.IsShutDownCorrectly = value; }
        }
        #endregion

        #region Used by SyncIt

        private IndependentFeaturesVM _independentFeaturesVM;

        [XmlIgnore]
        public IndependentFeaturesVM IndependentFeaturesVM
        {
            // Created once, on first read, with this instance, and reused afterwards.
            get { return _independentFeaturesVM ?? (_independentFeaturesVM = new IndependentFeaturesVM(this)); }
        }

        public string CurrentUser
        {
            // Maps both null and empty User to null, so callers can compare with one value.
            get { return string.IsNullOrEmpty(User) ? null : User; }
        }

        /// <summary>
        /// Reads the configuration again while it still belongs to the given user.
        /// </summary>
        public void ReCheckCurrentUserConfiguration(string currentUser)
        {
            // Because the comparison uses CurrentUser, a null argument matches an empty User.
            // Reloading replaces unsaved in-memory changes whenever a configuration file is found,
            // and re-runs the policy and registry steps.
            if (currentUser == CurrentUser)
            {
                Load();
            }
        }

        /// <summary>
        /// Setting the sync folder leaves the secure container; any other root is taken as the
        /// container drive.
        /// </summary>
        public string TargetFolders
        {
            get { return SyncLocation; }
            // The comparison with SyncFolder is exact and case-sensitive. With SyncFolder
            // "C:\Sync", setting "C:\Sync" clears the container, while setting "E:\" makes
            // TargetFolders return "E:\<ProductName>".
            set { SetSecureContainerFolders(value == SyncFolder ? string.Empty : value); }
        }

        public string CurrentUserEmail
        {
            get { return _configurationData.CurrentUserEmail; }
            set { _configurationData.CurrentUserEmail = value; }
        }

        public bool RememberPassword
        {
            get { return _configurationData.RememberPassword; }
            set { _configurationData.RememberPassword = value; }
        }

        public string ApplicationTemporaryPath
        {
            // Gives <app data>\<CompanyName>\<ProductName>\<CurrentVersion>; an empty
            // CurrentVersion yields the application data folder itself.
            get { return Path.Combine(GetApplicationDataFolder(), CurrentVersion); }
        }

        public string ProtocolLink
        {
            // Auth is used as the host part of the link, so it should hold a bare server name.
            get { return "https://" + Auth; }
        }

        public int FullResetCount
        {
            get { return _configurationData.FullResetCount; }
            set { _configurationData.FullResetCount = value; }
        }

        public bool WipeDevice
        {
            get { return _configurationData.WipeDevice; }
            set { _configurationData.WipeDevice = value; }
        }

        public ShellExtenstions ShellExtenstions
        {
            get { return _configurationData.ShellExtenstions; }
            set { _configurationData.ShellExtenstions = value; }
        }

        public bool IsUserSyncFolder
        {
            // True when the sync folder equals the default under the user profile, ignoring case;
            // a trailing separator or different separators make them unequal.
            get { return string.Equals(SyncFolder, DefaultSyncFolder, StringComparison.OrdinalIgnoreCase); }
        }

        #endregion

    }
}
