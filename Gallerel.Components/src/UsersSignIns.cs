/*
 * Keeps one process-wide list of user sign-in records and persists it to a file as binary XML
 * through DataContractSerializer. Initialize must run first: it sets the static logger, file path
 * and configuration, and it builds or loads the single instance. Lookups match records on exact
 * user and server, taken from the configuration for the current sign-in or from LoginInfo for
 * sign-in and log-out. New or updated records go through AddAndSave, which removes duplicate and
 * incomplete records before it appends and saves. The static Lock guards instance creation, lazy
 * creation of EmptyUserSignIn, and every Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;

namespace Gallerel.Components
{
    public class UsersSignIns : IUsersSignIns
    {
        #region Properties
        /// <summary>
        /// These statics are shared with the UsersSignInsXml subclass, and every Initialize call
        /// overwrites them, even when the instance already exists.
        /// </summary>
        protected static ILogger Logger;
        protected static string FilePath;
        /// <summary>
        /// Volatile, so the check outside the lock in Initialize sees a fully published instance.
        /// </summary>
        protected static volatile IUsersSignIns Instance;
        protected static IConfiguration SyncConfig;
        /// <summary>
        /// Placeholder record that GetCurrentUserSignIn returns when the configuration has no
        /// complete user/server pair. Its IsSyncEnabled also carries the sync-enabled value between
        /// UpdateLastSyncFolderInUserSignIn calls.
        /// </summary>
        public UserSignIn EmptyUserSignIn { get; set; }

        [DataMember]
        public List<UserSignIn> UsersSignInsList { get; set; }

        #endregion

        #region Constructors
        protected UsersSignIns()
        {
            UsersSignInsList = new List<UserSignIn>();
        }
        #endregion Constructors

        #region Public methods
        /// <summary>
        /// Uses double-checked locking, so only the first call builds or loads the instance. Later
        /// calls replace only the logger, path and configuration.
        /// </summary>
        public static IUsersSignIns Initialize(IConfiguration syncConfig, ILogger logger, string filePath)
        {
            Logger = logger;
            FilePath = filePath;
            SyncConfig = syncConfig;
            if (Instance == null)
            {
                lock (Lock)
                {
                    if (Instance == null)
                    {
                        UsersSignIns usersSignIns = new UsersSignIns();
                        if (File.Exists(filePath))
                        {
                            // Load logs and rethrows on failure, so an unreadable file makes
                            // Initialize throw. Load reads from the static FilePath, which was set
                            // to this same path just above.
                            usersSignIns = (UsersSignIns)usersSignIns.Load(filePath);
                        }
                        else
                        {
                            Logger.WriteLine(Severity.Info, $"File '{filePath}' doesn't exists. New file will be created");
                        }

                        Instance = usersSignIns;


                        // Runs once, at first load. Any record without a SyncEnabled value gets
                        // the default from IsBooterPreDesktopEditVersion.
                        foreach (UserSignIn userSignIn in Instance.UsersSignInsList)
                        {
                            if (!userSignIn.SyncEnabled.HasValue)
                                userSignIn.SyncEnabled = SyncConfig.IsBooterPreDesktopEditVersion();
                        }
                    }
                }
            }
            return Instance;
        }
        /// <summary>
        /// Returns one of three things: the record matching the configured User and Auth exactly
        /// (case-sensitive ==), a new saved record when both values are set, or EmptyUserSignIn.
        /// For example, User "a" with an empty Auth returns EmptyUserSignIn and saves nothing. The
        /// result is therefore never null.
        /// </summary>
        public UserSignIn GetCurrentUserSignIn()
        {
            InitializeEmptyUserSignIn();
            UserSignIn userSignIn = UsersSignInsList.FirstOrDefault(record => record.User == SyncConfig.User && record.Server == SyncConfig.Auth);
            if (userSignIn != null) return userSignIn;
            bool isUserEmpty = string.IsNullOrWhiteSpace(SyncConfig.User);
            bool isUserServerEmpty = string.IsNullOrWhiteSpace(SyncConfig.Auth);
            if (isUserEmpty && isUserServerEmpty)
                return EmptyUserSignIn;
            if (!isUserEmpty && !isUserServerEmpty)
            {
                userSignIn = new UserSignIn(SyncConfig.User, SyncConfig.Auth, SyncConfig.IsBooterPreDesktopEditVersion());
                AddAndSave(userSignIn);
                return userSignIn;
            }

            return EmptyUserSignIn;
        }
        public UserSignIn GetChosenUserSignIn()
        {
            // AddAndSave appends, so the last record is the latest sign-in.
            return UsersSignInsList.LastOrDefault();
        }

        [IgnoreDataMember]
        public LoginInfo LoginInfo { get; set; }

        [IgnoreDataMember]
        public bool IsMigrationComplete { get; set; }

        public UserInfo UserInfo { get; } = new UserInfo();

        /// <summary>
        /// SignIn records the sign-in of LoginInfo with its token. LogOut forgets the token and is
        /// true when the user's files are in a secure container (they have to move back).
        /// </summary>
        public bool HandleSigning(SigningUi signingUi)
        {
            // LoginInfo must be set before this call. Its User and Server select the record, and
            // its Token is stored on sign-in.
            UserSignIn userSignIn = UsersSignInsList.FirstOrDefault(record => record.User == LoginInfo.User && record.Server == LoginInfo.Server);
            if (signingUi == SigningUi.SignIn)
            {
                // An existing record is reused. AddAndSave then moves it to the end of the list,
                // which makes it the result of GetChosenUserSignIn.
                userSignIn = userSignIn ?? new UserSignIn(LoginInfo.User, LoginInfo.Server, SyncConfig.IsBooterPreDesktopEditVersion());
                userSignIn.Token = LoginInfo.Token;
                AddAndSave(userSignIn);
                return true;
            }

            // A log-out with no matching record changes nothing and skips saving.
            if (userSignIn == null)
            {
                return false;
            }

            // The record stays in the list; only its token is cleared.
            userSignIn.Token = null;
            Save();
            return userSignIn.IsUsingSecureContainer;
        }

        public bool IsCurrentLoginUsesSecureContainer()
        {
            UserSignIn userSignIn = GetCurrentUserSignIn();
            return userSignIn != null && userSignIn.IsUsingSecureContainer;
        }
        /// <summary>
        /// Walks the list backwards so that RemoveAt never shifts an index not yet visited. The
        /// change is not saved here.
        /// </summary>
        public void ClearObsoleteUserSignIns()
        {
            for (int i = UsersSignInsList.Count - 1; i >= 0; i--)
            {
                UserSignIn userSignIn = UsersSignInsList[i];
                if (string.IsNullOrWhiteSpace(userSignIn.User) || string.IsNullOrWhiteSpace(userSignIn.Server))
                {
                    UsersSignInsList.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Resyncs the current record's LastSyncFolder with the configured SyncFolder and keeps
        /// EmptyUserSignIn.IsSyncEnabled mirroring the record.
        /// </summary>
        public void UpdateLastSyncFolderInUserSignIn(bool isChangedForCurrentUser = false, bool isFirstRunAfterUpdate = false)
        {
            UserSignIn userSignIn;
            userSignIn = GetCurrentUserSignIn();
            Logger.WriteLine(Severity.Debug, $"LastSyncFolder: {userSignIn.LastSyncFolder}, IsChangedForCurrentUser: {isChangedForCurrentUser}, SyncConfig.SyncFolder: {SyncConfig.SyncFolder}, EmptyUserSignIn.IsSyncEnabled: {EmptyUserSignIn.IsSyncEnabled}");
            // The update runs when forced, when no folder is recorded, or when the folders differ
            // ignoring case. For example, "C:\Sync" against "c:\sync" counts as equal, so nothing
            // is saved.
            if (isChangedForCurrentUser || string.IsNullOrWhiteSpace(userSignIn.LastSyncFolder) || !userSignIn.LastSyncFolder.Equals(SyncConfig.SyncFolder, StringComparison.CurrentCultureIgnoreCase))
            {
                userSignIn.LastSyncFolder = SyncConfig.SyncFolder;
                // On the first run after an update, the record keeps its own IsSyncEnabled.
                // Otherwise the value held in EmptyUserSignIn is copied in.
                if (!isFirstRunAfterUpdate)
                    userSignIn.IsSyncEnabled = EmptyUserSignIn.IsSyncEnabled;
                Save();
            }
            // This always runs, so later calls read the current record's flag from
            // EmptyUserSignIn. When the current record is EmptyUserSignIn itself, this assigns the
            // object to itself.
            EmptyUserSignIn.IsSyncEnabled = userSignIn.IsSyncEnabled;
        }
        /// <summary>
        /// Decides in this order: a wiped or migrated record needs nothing, a recorded
        /// LastSyncFolder is returned as-is, and otherwise the configured SyncFolder qualifies only
        /// if it exists and IoUtils finds folders or files in it. Any exception is logged and
        /// answered false, with folderToMigrate left empty.
        /// </summary>
        public bool IsMigrationToSecureContainerNeeded(out string folderToMigrate)
        {
            folderToMigrate = string.Empty;
            try
            {
                UserSignIn userSignIn = GetCurrentUserSignIn();

                if (userSignIn.IsWiped || userSignIn.IsMigrated)
                {
                    Logger.WriteLine(Severity.Error, "No Migration To Secure Container Needed: userSignIn.IsWiped || userSignIn.IsMigrated");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(userSignIn.LastSyncFolder))
                {
                    if (string.IsNullOrWhiteSpace(SyncConfig.SyncFolder))
                    {
                        Logger.WriteLine(Severity.Error, "IsMigrationToSecureContainerNeeded = false _syncConfig.SyncFolder is empty");
                        return false;
                    }
                    if (System.IO.Directory.Exists(SyncConfig.SyncFolder))
                    {
                        //преверяется если во вновь выбранном siteFolder папки или файлы
                        if (System.IO.Directory.GetFileSystemEntries(SyncConfig.SyncFolder).Any())
                        {
                            // The folder has entries, but the migration still needs at least one
                            // top-level folder or file returned by IoUtils.GetSafeFolders or
                            // GetSafeFiles.
                            if (!IoUtils.GetSafeFolders(SyncConfig.SyncFolder, SearchOption.TopDirectoryOnly).Any() && !IoUtils.GetSafeFiles(SyncConfig.SyncFolder).Any())
                            {
                                Logger.WriteLine(Severity.Error, $"IsMigrationToSecureContainerNeeded = false Directory '{SyncConfig.SyncFolder}' has no normal (not hidden or system) file system entries");
                                return false;
                            }
                        }
                        else
                        {
                            Logger.WriteLine(Severity.Error, $"IsMigrationToSecureContainerNeeded = false Directory '{SyncConfig.SyncFolder}' has no file system entries");
                            return false;
                        }
                        folderToMigrate = SyncConfig.SyncFolder;
                        Logger.WriteLine(Severity.Error, $"IsMigrationToSecureContainerNeeded = true Folder '{folderToMigrate}'");
                        return true;
                    }
                    Logger.WriteLine(Severity.Error, $"IsMigrationToSecureContainerNeeded = false Directory '{SyncConfig.SyncFolder}' doesn't exist");
                    return false;
                }
                // The recorded folder is returned without checking that it exists.
                folderToMigrate = userSignIn.LastSyncFolder;
                Logger.WriteLine(Severity.Error, $"IsMigrationToSecureContainerNeeded = true Folder '{folderToMigrate}'");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogException(exception, "IsMigrationToSecureContainerNeeded Exception:");
                return false;
            }
        }
        public bool IsMigrationToSyncFolderNeeded()
        {
            UserSignIn userSignIn;
            userSignIn = GetCurrentUserSignIn();
            // True while the current record is marked as using the secure container.
            return userSignIn.IsUsingSecureContainer;
        }
        /// <summary>
        /// Removes every record with the same user and server and every record with a blank user or
        /// server, then appends the new one. For example, [(a,s1),(b,s2),("",s3)] plus a new (a,s1)
        /// becomes [(b,s2),(a,s1)]. Passing an object already in the list moves it to the end.
        /// </summary>
        public void AddAndSave(UserSignIn userSignIn)
        {
            for (int i = UsersSignInsList.Count - 1; i >= 0; i--)
            {
                UserSignIn userSignInFromList = UsersSignInsList[i];
                bool isUserEmpty = string.IsNullOrWhiteSpace(userSignInFromList.User);
                bool isUserServerEmpty = string.IsNullOrWhiteSpace(userSignInFromList.Server);
                bool isUserAndUserNameTheSame = userSignInFromList.User == userSignIn.User && userSignInFromList.Server == userSignIn.Server;
                if (isUserEmpty || isUserServerEmpty || isUserAndUserNameTheSame)
                {
                    UsersSignInsList.RemoveAt(i);
                }
            }
            UsersSignInsList.Add(userSignIn);
            Save();
        }
        /// <summary>
        /// A blank value, including whitespace only, throws ArgumentNullException. Every matching
        /// record is removed, and the file is saved even when none matched.
        /// </summary>
        public void Delete(string user, string server)
        {
            if (string.IsNullOrWhiteSpace(user))
            {
                throw new ArgumentNullException("user");
            }
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new ArgumentNullException("server");
            }
            UserSignIn userSignIn = UsersSignInsList.FirstOrDefault(record => record.User == user && record.Server == server);
            while (userSignIn != null)
            {
                UsersSignInsList.Remove(userSignIn);
                userSignIn = UsersSignInsList.FirstOrDefault(record => record.User == user && record.Server == server);
            }
            Save();
        }
        /// <summary>
        /// Serializes this object under Lock. Any error is logged and swallowed, so callers cannot
        /// tell whether the save succeeded.
        /// </summary>
        public virtual void Save()
        {
            try
            {
                lock (Lock)
                {
                    Logger.WriteLine(Severity.Debug, $"Saving UsersSignIns file '{FilePath}'");

                    DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(UsersSignIns));
                    // The data is written to a temporary file first, so a failure mid-write leaves
                    // the existing file intact and is only logged.
                    string tempFilePath = FilePath + ".tmp";
                    // File.Create truncates any .tmp left over from an earlier failed save.
                    using (FileStream fileStream = File.Create(tempFilePath))
                    using (XmlDictionaryWriter xmlDictionaryWriter = XmlDictionaryWriter.CreateBinaryWriter(fileStream))
                    {
                        dataContractSerializer.WriteObject(xmlDictionaryWriter, this);
                    }
                    // File.Replace swaps in the new file when one exists, passing no backup path.
                    // The first save moves the temporary file into place instead.
                    if (File.Exists(FilePath))
                        File.Replace(tempFilePath, FilePath, null);
                    else
                        File.Move(tempFilePath, FilePath);
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception, "");
            }
        }
        #endregion
        #region Protected Methods
        /// <summary>
        /// Returns a new deserialized object rather than filling this one. Reads the static
        /// FilePath, not the filePath parameter.
        /// </summary>
        protected virtual IUsersSignIns Load(string filePath)
        {
            IUsersSignIns usersSignIns;
            try
            {
                DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(UsersSignIns));
                using (FileStream fileStream = File.OpenRead(FilePath))
                using (XmlDictionaryReader xmlDictionaryReader = XmlDictionaryReader.CreateBinaryReader(fileStream, XmlDictionaryReaderQuotas.Max))
                {
                    usersSignIns = (UsersSignIns)dataContractSerializer.ReadObject(xmlDictionaryReader);
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception, "");
                throw;
            }
            return usersSignIns;
        }
        #endregion Protected Methods
        #region PrivateMethods
        /// <summary>
        /// Creates the placeholder lazily with double-checked locking, using empty user and server
        /// and the configuration's sync default.
        /// </summary>
        private void InitializeEmptyUserSignIn()
        {
            if (EmptyUserSignIn == null)
            {
                lock (Lock)
                {
                    if (EmptyUserSignIn == null)
                    {
                        EmptyUserSignIn = new UserSignIn(string.Empty, string.Empty, SyncConfig.IsBooterPreDesktopEditVersion());
                    }
                }
            }
        }
        #endregion PrivateMethods
        /// <summary>
        /// One lock object shared with the subclass, so Initialize and Save of both classes
        /// serialize on it.
        /// </summary>
        protected static readonly object Lock = new object();
    }
}
