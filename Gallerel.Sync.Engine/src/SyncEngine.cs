using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Security.Principal;

namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        private const int MaxDeleteConflict = 3;

        private readonly ILogger _logger;
        private readonly ISecureContainersManager _secureContainersManager;
        private readonly IConfiguration _syncConfig;
        private readonly IFoldersToSync _foldersToSync;
        private readonly IUsersSignIns _usersSignIns;
        private readonly ActionQueueManager _actionQueueManager;
        private readonly IServerFacade _serverFacade;
        private readonly IFileInfoRepository _fileInfoRepository;
        private readonly HashSet<string> _clientFolderRenamesToIgnore = new HashSet<string>();
        private readonly RegistryKey _syncKey, _updatingKey;
        private bool _watchersEnabled;
        private long _scDrivePhysicalSize;
        private bool _scDriveExpanded;
        /// <summary>
        /// Starts a day in the past so the first low-space warning can be shown at once.
        /// </summary>
        private DateTime _lastLowSpaceDisplay = DateTime.Now.AddDays(-1);
        private readonly char[] _disallowedTrimCharacters = { ' ', '.' };
        private readonly char[] _invalidChars = Path.GetInvalidFileNameChars();
        internal readonly Downloader Downloader;

        internal string CurrentDownload;
        internal Dictionary<string, NotSyncItem> LockedFiles = new Dictionary<string, NotSyncItem>();

        private FileSystemWatcherWrapper _syncFolderWatcher;

        /// <summary>
        /// indicates if syncengine is syncing or not
        /// </summary>
        public bool Syncing;

        private DateTime _nextVersionCheck = DateTime.MinValue;
        private readonly string _version;
        internal NotSyncableFiles NotSyncableFiles;
        private DateTime _nextPoll;
        private bool _adaptivePollingState = true;
        private TaskCompletionSource<bool> _stopSyncTaskSource;
        private bool _isRetryingToConnect;
        private ConnectivityStatus _connectivityStatus;

        /// <summary>
        /// ctor
        /// </summary>
        public SyncEngine(ILogger logger, IFileInfoRepository fileInfoRepository, IConfiguration syncConfig,
            IFoldersToSync foldersToSync, IServerFacade serverFacade, IUsersSignIns usersSignIns,
            ISecureContainersManager secureContainersManager)
        {
            _logger = logger;
            _syncConfig = syncConfig;
            _foldersToSync = foldersToSync;
            _foldersToSync.FoldersToSyncUpdated += UserConfig_FoldersToSyncUpdated;
            _foldersToSync.FolderSyncableStateChanged += FoldersToSync_FolderSyncableStateChanged;
            _serverFacade = serverFacade;
            _serverFacade.FileExceedsMaxSizeToSend += _serverFacade_FileExceedsMaxSizeToSend;
            _serverFacade.AddToNotSyncable += _serverFacade_AddToNotSyncable;
            _serverFacade.ConnectionStatusChanged += ServerFacadeConnectionStatusChanged;
            _serverFacade.RetryingToConnect += OnRetryingToConnect;
            _usersSignIns = usersSignIns;
            _secureContainersManager = secureContainersManager;
            _secureContainersManager.MigrationStarted += _secureContainersManager_MigrationStarted;
            _secureContainersManager.LockingContainer += SecureContainersManagerLockingContainer;
            _secureContainersManager.WipingContainer += SecureContainersManagerWipingContainer;
            _secureContainersManager.SetSecureContainerSucceed += _secureContainersManager_SetSecureContainerSucceed;
            _secureContainersManager.MigrationToSyncFolderSucceed += _secureContainersManager_MigrationToSyncFolderSucceed;
            _fileInfoRepository = fileInfoRepository;
            _fileInfoRepository.RepositoryChanged += _fileInfoRepository_RepositoryChanged;
            _actionQueueManager = ActionQueueManager.GetQueue(_syncConfig, _logger, _serverFacade, this,
                fileInfoRepository, _foldersToSync);
            // Makes the first version check due immediately.
            _nextVersionCheck = DateTime.Now;
            _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Progress<T> captures the SynchronizationContext current at construction, so progress
            // reports reach DownloadProgressChanged on that context; values arriving late may
            // still fire after the download completes.
            var progress = new Progress<int>(value =>
            {
                OnFileSyncProgress(value);
            });

            Downloader = new Downloader(_logger, this, _syncConfig, _fileInfoRepository, _serverFacade, progress);
            NotSyncableFiles = new NotSyncableFiles(_logger);
        }

        /// <summary>
        /// Minimal constructor: every dependency except the logger stays null and no events are
        /// subscribed, so only members that use the logger and version can run on an instance built
        /// this way.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public SyncEngine(ILogger logger)
        {
            _logger = logger;
            _version = "1.0.0.0";
        }

        /// <summary>
        /// Watchers are turned off while a migration moves files, so those moves are not reported
        /// as local changes; they are restarted when migration succeeds, through
        /// CreateAndStartSyncFolderWatcher.
        /// </summary>
        private void _secureContainersManager_MigrationStarted(string arg1, string arg2)
        {
            DisableWatchers(true);
        }

        /// <summary>
        /// async void event handler: exceptions cannot reach the caller, so every failure must be
        /// caught here or it would bring down the process.
        /// </summary>
        private async void _fileInfoRepository_RepositoryChanged()
        {
            try
            {
#if OLDER_COPY
                await _actionQueueManager.ActionQueuePriority.PopulateAsync();
#endif
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
            finally
            {
                // Runs even when populating the priority queue fails, so polling restarts after
                // every repository change.
                ResetPollInterval();
            }
        }

        /// <summary>
        /// async void handler: the status is stored before any await so other code sees the new
        /// connectivity state immediately, even if the rest throws.
        /// </summary>
        private async void ServerFacadeConnectionStatusChanged(ConnectivityStatus pingResult, bool isSleeping)
        {
            _connectivityStatus = pingResult;
            OnConnectivityStatusChanged(pingResult);

            try
            {
#if OLDER_COPY
                // Connected but not signed in yet: open special files as on a first sign in.
                if (pingResult == ConnectivityStatus.ConnectedNotSignedIn)
                {
                    await OpenSpecialFilesOnLoginFirstTime();
                }
                // Handle get catchup when connected
                else if (pingResult == ConnectivityStatus.Connected)
                {
                    // On reconnect, release any polling held while offline before checking
                    // containers and opening special files.
                    StopPollingRelease();
                    CheckForContainersLockUnlock();

                    if (!_syncConfig.SignedInUserHasGoneOnline)
                    {
                        // Make sure AccountProfile has been initialized before calling OpenSpecialFilesOnLogin
                        if (!_serverFacade.AccountProfileExist)
                        {
                            // Runs the blocking Wait on a pool thread so the continuation of this
                            // handler is not blocked by waiting on its own context.
                            await Task.Run(() => { _serverFacade.CurrentUserProfile.LoadAccountProfileAsync().Wait(); });
                        }

                        // First time go online setting.
                        _syncConfig.SignedInUserHasGoneOnline = true;
                        await OpenSpecialFilesOnLoginFirstTime();
                    }
                    else
                    {
                        await OpenSpecialFilesOnLoginSubsequentTime();
                    }
                }
#endif
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// Only records that a retry happened; the attempt count is not used.
        /// </summary>
        private void OnRetryingToConnect(int i)
        {
            _isRetryingToConnect = true;
        }

        private void _serverFacade_AddToNotSyncable(ReasonNotToSync reasonNotToSync, string path)
        {
            NotSyncableFiles.AddOrUpdate(reasonNotToSync, path);
        }

        private void _secureContainersManager_SetSecureContainerSucceed(UserSignIn userSignIn)
        {
            ChangeSecureContainerDriveLetterAndUpdate(userSignIn.SecureContainerDriveLetter);
        }

        private void _secureContainersManager_MigrationToSyncFolderSucceed()
        {
            ChangeSecureContainerDriveLetterAndUpdate();
        }

        /// <summary>
        /// A null drive letter is passed on to SetSecureContainerFolders, which is what the
        /// migration-to-sync-folder path uses.
        /// </summary>
        private void ChangeSecureContainerDriveLetterAndUpdate(string driveLetter = null)
        {
            _syncConfig.SetSecureContainerFolders(driveLetter);
            // Blocks until the configuration is saved so the new watcher is created against the
            // folders that were persisted.
            _syncConfig.Save().Wait();
            CreateAndStartSyncFolderWatcher();
        }
    }
}
