using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Gallerel.FSSync;
using Gallerel.FSSync.Common;
using Gallerel.L10N.StringRepository;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common;
using Gallerel.Utilities;
using Microsoft.Win32;
using MenuItem = System.Windows.Forms.MenuItem;
using Application = System.Windows.Application;
using Syncit.Authentication;
using Syncit.MessagesQueuing;
using Syncit.Model;
using Syncit.MVVMCore;
using Syncit.Properties;
using Syncit.View;
using MessageBox = System.Windows.MessageBox;

namespace Syncit.ViewModel
{
    public partial class BridafenViewModel : BindableBase
    {
        #region Fields

        public event Action ShowMainWindow = () => { };
        public event Action Shutdown = () => { };
        private MenuItem _syncNowMenuItem;
        private LoginModuleAuthorizeEventArgs _savedLoginModuleAuthorizeEventArgs;
        private string _bridafenWindowTittle;
        private Help _helpWindow;
        private static Profile _profile;
        private readonly LoginModuleUi _loginModule;
        private readonly Assembly _assembly = Assembly.GetExecutingAssembly();
        private SystemIONamedPipeServer _iconOverlayHandler;
        private Proxy _proxyWindow;
        private Activity _activityWindow;
        private EmailFiles _emailWindow;
        private string _balloonTipData;
        private bool _isConnectionMessageShown;
        private string _installPath = string.Empty;
        private DateTime _lastConnectionMessageShowTime;
        private readonly Timer _updateTimer;
        private bool _isTokenExpired;
        private UserSignIn _previousUserSignIn;
        private bool _folderChangeAccepted;
        private Visibility _loadingVisibility;
        private string _basePath;
        private MenuItem _itemChangedFile;
        private MenuItem _itemSeperator;
        private MenuItem _itemSign;
        private MenuItem _itemSendFile;

        #endregion

        #region Constructor and dispose

        public BridafenViewModel()
        {
            if (WpfUtilities.IsInDesignMode)
            {
                return;
            }

            _loginModule = new LoginModuleUi();

            // outside events subscription section
            _loginModule.AuthorizeEvent += OnLoginModuleAuthorizeEvent;
            _loginModule.LoginModuleUiVM.WipeConfirmed += OnRemoteWipe;
            ComponentsFactory.Server.ConnectionStatusChanged += PingFinished;
            ComponentsFactory.Configuration.AuthChanged += OnConfigurationAuthChanged;
            ComponentsFactory.Configuration.SyncFolderChanged += OnSyncFolderChanged;
            ComponentsFactory.Server.InvalidAccess += OnServerInvalidAccess;
            ComponentsFactory.Server.WipeAction += OnServerWipeAction;
            ComponentsFactory.Server.DisplayMessage += OnServerDisplayMessage;
            ComponentsFactory.Server.LogError += OnServerLogError;
            ComponentsFactory.Server.AuthorizationState += OnServerAuthorizationState;
            ComponentsFactory.Server.AuthorizationState += OnAuthStateChanged;
            ComponentsFactory.Server.RetryingToConnect += OnServerRetryingToConnect;
            ComponentsFactory.Configuration.Loaded += OnConfigurationLoaded;
            ComponentsFactory.Logger.ErrorOccurred += OnLoggerErrorOccurred;
            ComponentsFactory.SyncEngine.RenameFailed += OnRenameFailed;
            StateModel.Instance.SyncFolderUpdated += OnStateModelSyncFolderUpdated;
            StateModel.Instance.Restart += OnStateModelRestart;
            StateModel.Instance.SyncNowEnabledChanged += OnSyncNowEnabledChanged;
            StateModel.Instance.SyncEnabledChanged += OnSyncEnabledChanged;
            Controller.SyncFolderVerified += OnControllerSyncFolderVerified;
            Controller.DefaultSyncFolderSet += OnControllerDefaultSyncFolderSet;
            Controller.SyncNowClicked += OnControllerSyncNowClicked;
            _updateTimer = new Timer(AutoCheckForUpdate, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));

            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        public Visibility LoadingVisibility
        {
            get { return _loadingVisibility; }
            set
            {
                if (_loadingVisibility != value)
                {
                    _loadingVisibility = value;
                    RaisePropertyChanged("LoadingVisibility");
                }
            }
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// This is async void, so any exception from Connect is not observed by the raiser of
        /// RetryingToConnect. Sync Now is disabled before reconnecting, so the user cannot start a
        /// sync while the server is being reconnected.
        /// </summary>
        private async static void OnServerRetryingToConnect(int retryCount)
        {
            var dispatcher = Application.Current.Dispatcher;

            dispatcher.Invoke(() =>
            {
                StateModel.Instance.SyncNowEnabled = false;
            });

            await ComponentsFactory.Server.Connect();
        }

        private async void UpdateMenuItemsEnabling(bool enabled)
        {
            // This is an async method with no await, so it runs synchronously. The three menu
            // items are assumed to be already created here; if this event fires before they exist,
            // the dispatcher delegate throws a NullReferenceException.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _itemSign.Enabled = enabled;
                _itemSendFile.Enabled = enabled;
                _syncNowMenuItem.Enabled = enabled;
            });
        }

        /// <summary>
        /// This unhooks SystemEvents.SessionSwitch, a static event that would otherwise keep this
        /// instance reachable for the life of the process, and stops the update timer. The other
        /// subscriptions made in the constructor are not removed.
        /// </summary>
        public void Dispose()
        {
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            _updateTimer.Dispose();
        }

#if OLDER_COPY
        /// <summary>
        /// Only logoff, console disconnect and console connect are acted on; other switch reasons,
        /// such as lock, unlock or remote connect, fall through and do nothing. On disconnect, the
        /// container is locked before sync is killed. On connect, it is unlocked before sync
        /// restarts, so the sync engine sees the container in the matching state.
        /// </summary>
        private async static void OnSessionSwitch(object sender,SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLogoff:
                    ComponentsFactory.Logger.WriteLine(Severity.Info, "SessionSwitch -> Logoff");
                    // message about that sync stopped move  in sync-stopped event handler
                    break;
                case SessionSwitchReason.ConsoleDisconnect:
                    ComponentsFactory.Logger.WriteLine(Severity.Info, "SessionSwitch -> Console Disconnect");
                    // Marking the system as sleeping first lets later connectivity changes be
                    // reported as sleeping, which suppresses the unreachable-host popup while the
                    // console is away.
                    ComponentsFactory.Slumberer.OnSystemGoesToSleep();
                    try
                    {
                        ComponentsFactory.SecureContainersManager.LockSecureContainer(showHoldingProcesses: false);
                    }
                    catch (Exception ex)
                    {
                        //this eat exception prevents from some drives vulnerabilities during switch to screen saver
                        ComponentsFactory.Logger.LogException(ex, "On Session switch -> Console Disconnect -> Lock Secure Container");
                    }
                    // KillSync runs even when the container lock above threw, because that
                    // exception is only logged.
                    await ComponentsFactory.SyncEngine.KillSync(StopSyncReason.SystemGoesToSleep);
                    break;
                case SessionSwitchReason.ConsoleConnect:
                    ComponentsFactory.Logger.WriteLine(Severity.Info, "SessionSwitch -> Console Connect");
                    ComponentsFactory.Slumberer.OnSystemWakesUp();
                    try
                    {
                        // This calls UnlockSecureContainer directly, without the
                        // IsCurrentLoginUsesSecureContainer check that TryUnlockSecureContainer
                        // applies. For a login without a container, any exception this raises is
                        // only logged.
                        ComponentsFactory.SecureContainersManager.UnlockSecureContainer();
                    }
                    catch (Exception ex)
                    {
                        //this eat exception prevents from some drives vulnerabilities during switch to screen saver
                        ComponentsFactory.Logger.LogException(ex, "On Session switch -> Console Connect -> Unlock Secure Container");
                    }
                    await StartSync();
                    break;
            }
        }
#endif

        /// <summary>
        /// This is a restart sequence. Exit is called first, then the method waits until no other
        /// process named "Bridafen Sync" remains, and only then calls Restart, so the new instance
        /// does not find an old one and stop on the single-instance check in Start, which skips its
        /// own process the same way. The wait has no timeout: if such a process never exits,
        /// Restart is never reached. It polls every 500 ms and logs on each pass.
        /// </summary>
        private void OnStateModelRestart()
        {
            Application.Current.Dispatcher.Invoke(async () => 
            {
                Exit();
                // The polling runs on a pool thread, so the dispatcher is not blocked while
                // waiting. The async lambda passed to Dispatcher.Invoke returns at this await, so
                // Invoke itself does not wait for the restart to finish.
                await Task.Run(() =>
                {
                    var currentId = Process.GetCurrentProcess().Id;
                    while (Process.GetProcessesByName("Bridafen Sync").Any(p => p.Id != currentId))
                    {
                        Thread.Sleep(500);
                        ComponentsFactory.Logger.WriteLine(Severity.Info, "Bridafen Sync is running");
                    }
                });
                Restart();
            });
        }

        private void OnSyncNowEnabledChanged(bool enabled)
        {
            // During shutdown, Application.Current or its dispatcher can be null, and the menu
            // item may not exist yet. In any of these cases the change is dropped rather than
            // throwing.
            var dispatcher = Application.Current;
            if (_syncNowMenuItem != null && dispatcher != null && dispatcher.Dispatcher != null)
            {
                dispatcher.Dispatcher.Invoke(() =>
                {
                    _syncNowMenuItem.Enabled = enabled;
                });
            }
        }

        /// <summary>
        /// The order matters here. The shell extension is removed from the old folder before it is
        /// registered on the new one. The resulting extension set is then saved to configuration,
        /// and only after that are the per-user data files, the overlay pipe and the version
        /// refreshed. Sync restarts only if the new folder is verified and sync is enabled.
        /// </summary>
        private async void OnStateModelSyncFolderUpdated(string oldSyncLocation, string newSyncLocation)
        {
            var fsManager = new FsStorageManager();
            // Removal runs on a pool thread so that shell work does not hold up the caller; the
            // registration that follows is awaited directly.
            await Task.Run(() => fsManager.RemoveShellExt(oldSyncLocation));
            await fsManager.SetShellExtenstions(newSyncLocation, ComponentsFactory.Configuration.ShellExtenstions.IsMenuOnly);
            ComponentsFactory.Configuration.ShellExtenstions = fsManager.GetExtenstions();
            await ComponentsFactory.Configuration.Save();

            SetApplicationDataFiles();

            SetOverlayHandler();
            SaveCurrentVersion();

            if (StateModel.Instance.IsSyncFolderVerified && StateModel.Instance.SyncEnabled)
            {
                ComponentsFactory.SyncEngine.ResetPollInterval();

                await ComponentsFactory.SyncEngine.Start();
            }
        }

        private async void OnControllerSyncFolderVerified()
        {
            await ComponentsFactory.SyncEngine.Start();
        }

        private async void OnControllerDefaultSyncFolderSet()
        {
            var configuration = ComponentsFactory.Configuration;
            var defaultSyncFolder = configuration.DefaultSyncFolder;

            // A folder that is already verified is left unchanged. Otherwise the default folder is
            // accepted without checking if the user picked it, and is checked first if not.
            if (!StateModel.Instance.IsSyncFolderVerified)
            {
                if (configuration.IsUserSyncFolder || await CheckSyncFolder(defaultSyncFolder))
                {
                    ComponentsFactory.Settings.SetSyncFolder(defaultSyncFolder);


                    bool isCurentUserMigrated = ComponentsFactory.UsersSignIns.GetCurrentUserSignIn().IsMigrated;
                    // For migrated users, the container is unlocked; UnlockSecureContainer does
                    // nothing when it is already ready. This happens before the configuration is saved.
                    if (isCurentUserMigrated)
                    {
                        ComponentsFactory.SecureContainersManager.UnlockSecureContainer();
                    }

                    await ComponentsFactory.Configuration.Save();
                }
            }
        }

        /// <summary>
        /// A manual sync clears any pending folder-change acceptance and reloads the per-user data
        /// files if the user or server changed, before sync runs.
        /// </summary>
        private void OnControllerSyncNowClicked()
        {
            _folderChangeAccepted = false;
            SetApplicationDataFiles();

            if (StateModel.Instance.SyncEnabled && StateModel.Instance.IsSyncFolderVerified)
            {
                ComponentsFactory.SyncEngine.ResetPollInterval();
                // SyncNow is started without being awaited, so any failure or Task returned from
                // it is not observed here.
                Task.Run(() => ComponentsFactory.SyncEngine.SyncNow());
            }
        }

        private static void OnConfigurationLoaded()
        {
            ComponentsFactory.Logger.LoggingSeverity =
                   ComponentsFactory.Configuration.LogSeverity;
        }

        /// <summary>
        /// The free-space threshold is 102400 bytes, which is 100 KB, on the system drive. Below
        /// it, the generic logger-error alert is replaced by a disk-space message naming the drive.
        /// Each message has its own funcId so that it can be suppressed separately.
        /// </summary>
        private static void OnLoggerErrorOccurred()
        {
            var systemRootDrive = Path.GetPathRoot(Environment.SystemDirectory);
            var drive = new DriveInfo(systemRootDrive);

            var funcId = "LoggerError";
            var alertMessage = CommonResource.LoggerError;

            if (drive.AvailableFreeSpace < 102400L)
            {
                funcId = "InsufficientDiskSpaceForLogger";
                alertMessage = string.Format(CommonResource.InsufficientDiskSpaceForLogger, systemRootDrive);
            }

            MessagesQueue.Instance.ShowAndAllowSuppress(funcId, alertMessage);
        }

        /// <summary>
        /// The app counts as connected only when the ping is Ok and the system is not marked as
        /// sleeping. A sleeping system with an Ok ping is therefore shown as not connected.
        /// </summary>
        private async void OnServerConnectionStatusChanged(ConnectivityStatus pingResult, bool isSleeping)
        {

            StateModel.Instance.IsConnectToServer = (pingResult == ConnectivityStatus.Ok) && !isSleeping;

            NotifyNoConnection(pingResult, isSleeping);
        }

        /// <summary>
        /// Each status sets its own tray icon and footer text. Down skips the popup while sleeping,
        /// but DownWithoutVpn and PosibleProxyAuth always try to show one. For any status not
        /// listed, the message stays empty, and an empty line is logged and set in the footer while
        /// the icon is left unchanged.
        /// </summary>
        private void NotifyNoConnection(ConnectivityStatus pingResult, bool isSleeping = false)
        {
            string message = string.Empty;

            switch (pingResult)
            {
                case ConnectivityStatus.Down:
                    message = string.Format(CommonResource.NotConnected, AccountVm.HostName);
                    if (!isSleeping)
                    {
                        ShowMessageOrNotification(string.Format(CommonResource.HostNameUnreachable, ComponentsFactory.Brandable.ProductName));
                    }
                    AppNotifyIcon.Icon = Properties.Resources.unreachable;
                    break;
                case ConnectivityStatus.DownWithoutVpn:
                    message = string.Format(CommonResource.ConnectionWithoutVpn, AccountVm.HostName);
                    ShowMessageOrNotification(string.Format(CommonResource.HostNameUnreachable, ComponentsFactory.Brandable.ProductName));
                    AppNotifyIcon.Icon = Properties.Resources.unreachable;
                    break;
                case ConnectivityStatus.PosibleProxyAuth:
                    message = string.Format(CommonResource.PossibleProxyAuthFailure);
                    ShowMessageOrNotification(message);
                    AppNotifyIcon.Icon = Properties.Resources.unreachable;
                    break;
                case ConnectivityStatus.Ok:
                    message = string.Format(CommonResource.ConnectionFound, AccountVm.HostName);
                    AppNotifyIcon.Icon = Properties.Resources.product;
                    break;
            }
            ComponentsFactory.Logger.WriteLine(Severity.Info, message);
            FooterVm.SetStatus(message, Visibility.Hidden, Visibility.Collapsed);
        }

        /// <summary>
        /// Popups are rate-limited to one per 15 seconds. When the configuration allows it, the
        /// blocking message box is shown only once per run, because _isConnectionMessageShown is
        /// never reset here; after that, a tray balloon is used instead.
        /// </summary>
        private void ShowMessageOrNotification(string message)
        {
            if (DateTime.Now.Subtract(_lastConnectionMessageShowTime) > TimeSpan.FromSeconds(15))
            {
                // The timestamp is set before the blocking Invoke, so calls that arrive while the
                // message box is open are throttled as well. It is set again afterwards so that
                // the 15 seconds count from when the box is closed.
                _lastConnectionMessageShowTime = DateTime.Now;
                Application.Current.Dispatcher.Invoke(()
                    =>
                    {
                        if (ComponentsFactory.Configuration.ShowNoConnectionMessageBox &&
                            !_isConnectionMessageShown)
                        {
                            MessagesQueue.ShowBlockingMessage(message);
                            _isConnectionMessageShown = true;
                        }
                        else
                        {
                            ShowNotification(message);
                        }
                    });
                _lastConnectionMessageShowTime = DateTime.Now;
            }
        }

        private void ShowNotification(string message)
        {
            AppNotifyIcon.BalloonTipText = message;
            AppNotifyIcon.BalloonTipTitle = string.Format(CommonResource.KitedriveNotificationBrAppName, ComponentsFactory.Brandable.ProductName);

            // Clearing _balloonTipData under the lock marks this balloon as plain text, so a
            // balloon click handler that reads the field under the same lock finds no pending
            // payload for it.
            lock (_syncRoot)
            {
                _balloonTipData = string.Empty;
                // The 3000 ms timeout is only a request; Windows can apply its own display
                // duration for balloon tips.
                AppNotifyIcon.ShowBalloonTip(3000);
            }
        }

        /// <summary>
        /// If the system fails the requirements, the reason is logged and shown to the user in a
        /// blocking message, and false is returned.
        /// </summary>
        private static bool IsSystemOkForSecureContainer()
        {
            string errorMessage;

            var canItUseSecureContainer = ComponentsFactory.SecureContainersManager.IsSystemMeetsRequirements(out errorMessage);

            if (!canItUseSecureContainer)
            {
                ComponentsFactory.Logger.WriteLine(Severity.Error, errorMessage);
            }

            if (!canItUseSecureContainer)
            {
                MessagesQueue
                       .ShowBlockingMessage(
                           string.Format(CommonResource.CreateSecureContainerFailed,
                               errorMessage,
                               ComponentsFactory.Brandable.ProductName));
                return false;
            }

            return true;
        }

        private async void OnProfileChanged()
        {
            // The server is updated only when the local profile differs from the server's copy,
            // which avoids a redundant update call.
            if (!Profile.Equals(ComponentsFactory.Server.Profile))
            {
                ComponentsFactory.Logger.WriteLine(Severity.Info, "The profile was updated by the server");
                await ComponentsFactory.Server.UpdateProfile(Profile, CommandSource.Ui);
            }
        }

        /// <summary>
        /// Changing auth clears the sync engine's Fsq queue, so queued work is not carried over to
        /// a different auth.
        /// </summary>
        private static void OnConfigurationAuthChanged(string auth)
        {
            ComponentsFactory.SyncEngine.ClearFsqQueue();
        }
     
        #endregion

        #region Starting / Running


        /// <summary>
        /// If another process with the same name is running, this returns before any sync-engine
        /// subscription, window creation or sign-in, and the instance takes no part in syncing.
        /// </summary>
        public async void Start()
        {
            ComponentsFactory.Logger.WriteLine(Severity.Info, "Starting Bridafen Sync...");

            //Check if there's no other instance running because tray icon would be overridden
            var listOfPossibleProcesses = Process.GetProcessesByName("Bridafen Sync").ToList();
            var currentId = Process.GetCurrentProcess().Id;
            listOfPossibleProcesses.RemoveAll(p => p.Id == currentId);

            if (listOfPossibleProcesses.Count > 0)
            {
                MessagesQueue.ShowBlockingMessage(string.Format(CommonResource.MessageAnotherInstance, ComponentsFactory.Brandable.ProductName));
                ComponentsFactory.Logger.WriteLine(Severity.Error, "Terminating due to an another BridafenSync instance");
                return;
            }

            ComponentsFactory.SyncEngine.SyncFailureDetected += SyncEngine_SyncFailureDetected;
            ComponentsFactory.SyncEngine.NotifySyncResult += OnSyncEngineNotifySyncResult;
            ComponentsFactory.SyncEngine.SyncFailed += OnSyncEngineSyncFailed;

            // Each window is created only if it does not exist or is not initialized, so calling
            // Start again reuses the existing windows.
            if (_helpWindow == null || !_helpWindow.IsInitialized)
            {
                _helpWindow = new Help { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            }
            if (_activityWindow == null || !_activityWindow.IsInitialized)
            {
                _activityWindow = new Activity { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            }
            if (_proxyWindow == null || !_proxyWindow.IsInitialized)
            {
                _proxyWindow = new Proxy { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            }

            InitializeShellExt();

            try
            {
                var chosenUser = ComponentsFactory.UsersSignIns.GetChosenUserSignIn();
                
                if (chosenUser != null)
                {
                    // This reads the chosen user a second time rather than reusing chosenUser.
                    // IsMigrated is copied only when that user has a drive letter.
                    var currentChosenUser = ComponentsFactory.UsersSignIns.GetChosenUserSignIn();

                    if (currentChosenUser != null && currentChosenUser.SecureContainerDriveLetter != null)
                    {
                        StateModel.Instance.IsMigrated = currentChosenUser.IsMigrated;
                    }
                }

                // A configured user other than the chosen sign-in's is switched to that sign-in.
                if (ComponentsFactory.Configuration.User != null && chosenUser != null && !ComponentsFactory.Configuration.User.Equals(chosenUser.User)) //Prevent User and Login Race condition
                {
                    // Sync is disabled before the user and auth are switched, and the per-user
                    // files are loaded before the configuration reload, so no sync runs against a
                    // mix of the old and new user's state.
                    StateModel.Instance.SyncEnabled = false;

                    ComponentsFactory.Configuration.User = chosenUser.User;
                    ComponentsFactory.Configuration.Auth = chosenUser.Server;

                    SetApplicationDataFiles();

                    ComponentsFactory.Configuration.Load();

                    ComponentsFactory.Server.IssuedRefreshToken = ComponentsFactory.UsersSignIns
                        .GetCurrentUserSignIn().Token.refresh_token;
                }
                else //new chosen user or a brand  new app
                {
                    // Migrated users keep their configuration as it is. Their data paths come from
                    // the secure container; see GetAppDataFilePathWithoutExtension.
                    if (chosenUser != null && !chosenUser.IsMigrated)
                    {
                        ComponentsFactory.Configuration.User = chosenUser.User;
                        ComponentsFactory.Configuration.Auth = chosenUser.Server;
                        ComponentsFactory.Configuration.SyncFolder = chosenUser.LastSyncFolder;
                    }

                    SetApplicationDataFiles();

                    StateModel.Instance.SyncEnabled = false;

                    ComponentsFactory.Configuration.Load();

                    if (!string.IsNullOrWhiteSpace(ComponentsFactory.Configuration.SyncFolder) && chosenUser != null &&
                        !chosenUser.IsMigrated)
                    {
                        // The health check is skipped when the stored auth state cannot be set.
                        // The login flow starts either way.
                        var isAuthState = await ComponentsFactory.Settings.SetAuthState(ComponentsFactory.Configuration.Auth);

                        if (isAuthState)
                        {
                            await ComponentsFactory.Server.Ping();
                        }
                    }
                    else
                    {
                        await ComponentsFactory.Server.Ping();
                    }
                    _loginModule.GoForEndUserAuth(); // LOGIN FLOW!!!
                }
            }
            catch (Exception e)
            {
                ComponentsFactory.Logger.LogException(e);
            }

            // This runs even when the sign-in block threw, because that exception is caught above.
            InitializeHeavyComponents();
        }

        /// <summary>
        /// With showHoldingProcesses false, the lock is tried only once. Otherwise, the user is
        /// shown the processes holding the container after each failure. The loop stops when
        /// tryCount goes past 5, which allows up to seven lock attempts, or when no holding process
        /// is reported, since that failure is logged elsewhere.
        /// </summary>
        private static void TryLockSecureContainer(bool showHoldingProcesses = true)
        {
            try
            {
                if (ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer() && 
                    ComponentsFactory.SecureContainersManager.IsContainerReady)
                {
                    string holdingProcesses;
                    var tryCount = 0;
                    while (!ComponentsFactory.SecureContainersManager.LockSecureContainer(out holdingProcesses, showHoldingProcesses))
                    {
                        if (!showHoldingProcesses)
                        {
                            break;
                        }

                        if (tryCount++ > 5)
                        {
                            break;
                        }
                       
                        if (string.IsNullOrWhiteSpace(holdingProcesses))
                        {
                            ComponentsFactory.Logger.WriteLine(Severity.Warning,
                                "Lock Secure Container error! See Exception above");
                            break;
                        }
                        MessagesQueue.Instance.ShowAlways(holdingProcesses);
                    }
                }
            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex, "Lock Secure Container error!");
            }
        }

        /// <summary>
        /// The unlock is attempted only for a login that uses a container which is not ready yet.
        /// Failures are logged and not rethrown.
        /// </summary>
        private static void TryUnlockSecureContainer()
        {
            try
            {
                if (ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer() &&
                    !ComponentsFactory.SecureContainersManager.IsContainerReady)
                {
                    ComponentsFactory.SecureContainersManager.UnlockSecureContainer();
                }
            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex, "Unlock Secure Container error!");
            }
        }

#if OLDER_COPY
        /// <summary>
        /// SyncEnabled is set before the health check. SyncProfile is true only when the client has
        /// never synced, so the first sync also pulls the profile. The last Fsq error is cleared,
        /// and the configuration is saved last.
        /// </summary>
        private async static Task StartSync()
        {
            ComponentsFactory.Logger.WriteLine(Severity.Info, "Starting Sync...");

            StateModel.Instance.SyncEnabled = true;

            await ComponentsFactory.Server.HealthCheck();

            StateModel.Instance.SyncProfile = !ComponentsFactory.Configuration.HasClientEverSynced;

            ComponentsFactory.Configuration.FsqErrorLast = null;

            await ComponentsFactory.Configuration.Save(); // stores auth version;
        }
#endif

        private void CallAuthorize()
        {
            if (_savedLoginModuleAuthorizeEventArgs != null)
            {
                // The expiry is measured from now, not from when the token was issued, so time
                // spent since login is not subtracted. For example, expires_in "3600" gives now
                // plus one hour.
                var expirationTime = DateTime.Now.AddSeconds(Convert.ToDouble(_savedLoginModuleAuthorizeEventArgs.Token.expires_in));

                OnSyncEngineAuthorizeEvent(new AuthorizeEventArgs(
                    ComponentsFactory.Server.AuthState,
                    _savedLoginModuleAuthorizeEventArgs.Token.access_token,
                    expirationTime,
                    ComponentsFactory.Configuration.User,
                    _savedLoginModuleAuthorizeEventArgs.Guid,
                    ComponentsFactory.Configuration.Auth,
                    ComponentsFactory.Configuration.AppId,
                    Profile.UserClientId));
            }

            // The folder watcher and the update check start even when no saved login arguments
            // exist.
            ComponentsFactory.SyncEngine.CreateAndStartSyncFolderWatcher();

            // Update runs on its own STA thread, which WPF needs if Update opens any UI.
            Thread thread = new Thread(Update) ;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// The data files are reloaded only when both user and auth are set and the base path has
        /// changed, so repeated calls for the same user do not reload the cache. The path is stored
        /// only after all three loads succeed.
        /// </summary>
        private void SetApplicationDataFiles()
        {
            if (!string.IsNullOrEmpty(ComponentsFactory.Configuration.User) && !string.IsNullOrEmpty(ComponentsFactory.Configuration.Auth))
            {
                var appDataBasePath = GetAppDataFilePathWithoutExtension();

                if (appDataBasePath != _basePath)
                {
                    ComponentsFactory.FileInfoRepository.Load(appDataBasePath + ComponentsFactory.Configuration.CacheExtension);
                    ComponentsFactory.FoldersToSync.Load(appDataBasePath + ComponentsFactory.Configuration.FoldersConfigExtension);
                    ComponentsFactory.Server.ProfileConfigPath = appDataBasePath + ComponentsFactory.Configuration.ProfileConfigExtension;
                    _basePath = appDataBasePath;
                }
            }
            else
            {
                ComponentsFactory.Logger.WriteLine(Severity.Trace,
                    string.Format("SetApplicationDataFiles User '{0}' Server '{1}'",
                    ComponentsFactory.Configuration.User, ComponentsFactory.Configuration.Auth));
            }
        }

        /// <summary>
        /// Nothing is deleted when no sync folder is set, because the base path would otherwise be
        /// empty. The profile file is kept when deleteProfile is false.
        /// </summary>
        private static void DeleteApplicationDataFiles(bool deleteProfile = true)
        {
            if (string.IsNullOrEmpty(ComponentsFactory.Configuration.SyncFolder))
            {
                return;
            }

            var basePath = GetAppDataFilePathWithoutExtension();

            DeleteConfigFile(basePath + ComponentsFactory.Configuration.CacheExtension);
            DeleteConfigFile(basePath + ComponentsFactory.Configuration.FoldersConfigExtension);

            if (deleteProfile)
            {
                DeleteConfigFile(basePath + ComponentsFactory.Configuration.ProfileConfigExtension);
            }
        }

        /// <summary>
        /// Failures are logged and not rethrown, so one failed delete does not stop the others.
        /// File.Delete does not throw when the file is missing.
        /// </summary>
        private static void DeleteConfigFile(string path)
        {
            try
            {
                ComponentsFactory.Logger.WriteLine(Severity.Trace, string.Format("Deleting '{0}'", path));
                File.Delete(path);
            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex, "");
            }
        }

        /// <summary>
        /// Migrated users get the path inside the secure container. Other users get a path derived
        /// from the sync folder. An empty string is returned when there is no sync folder or when
        /// an exception occurs.
        /// </summary>
        private static string GetAppDataFilePathWithoutExtension()
        {
            try
            {
                var chosenUser = ComponentsFactory.UsersSignIns.GetCurrentUserSignIn();

                if (chosenUser != null && chosenUser.IsMigrated)
                {
                    return ComponentsFactory.SecureContainersManager.GetAppDataFilePathForSecureContainers();
                }

                if (!string.IsNullOrEmpty(ComponentsFactory.Configuration.SyncFolder))
                {
                    return ComponentsFactory.Configuration.GetAppDataFilePathWithoutExtension("");
                }

            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex, "");
            }
            return string.Empty;
        }

        private void SetOverlayHandler()
        {
            // A new pipe server is created on every call, and the previous one in this field is
            // not stopped here.
            _iconOverlayHandler = new SystemIONamedPipeServer();
            _iconOverlayHandler.Run(ComponentsFactory.SyncEngine);
        }

        private void SaveCurrentVersion()
        {
            var currentVersion = _assembly.GetName().Version.ToString();

            if (!currentVersion.Equals(ComponentsFactory.Configuration.CurrentVersion))
            {
                ComponentsFactory.Configuration.CurrentVersion = currentVersion;
                // Wait blocks the calling thread until the save completes; if Save resumes on a
                // context that this thread holds, the call can deadlock. The save is done only
                // when the version has changed.
                ComponentsFactory.Configuration.Save().Wait();
            }
        }

        /// <summary>
        /// These handlers are added each time Start gets this far, with no prior removal, so
        /// calling Start more than once would attach them more than once.
        /// </summary>
        private void SubscribeToHeavyComponentsEvents()
        {
            AccountVm.CheckForUpdatesClicked += SettingsVM_CheckForUpdatesClicked;
            AccountVm.SignInClicked += SettingsVM_SignInClicked;
            AccountVm.ShowActivityLogClicked += ShowActivityWindow;
            AccountVm.EditProxyClicked += SettingsVM_EditProxyClicked;
            AccountVm.SystemStartupCheckClicked += SettingsVM_SystemStartupCheckClicked;
            ComponentsFactory.SyncEngine.SyncStarted += SyncEngine_SyncStarted;
            ComponentsFactory.SyncEngine.NewVersionExtracted += OnNewVersionExtracted;
            ComponentsFactory.SyncEngine.DownloadNewVersion += SyncEngine_DownloadNewVersion;
            ComponentsFactory.SyncEngine.UnknownClientException += SyncEngineUnknownClientException;
            ComponentsFactory.SyncEngine.Conflict += SyncEngine_Conflict;
            ComponentsFactory.SyncEngine.DownloadingNewFile += SyncEngineDownloadingNewFile;
            ComponentsFactory.SyncEngine.DownloadingUpdate += SyncEngine_DownloadingUpdate;
            ComponentsFactory.SyncEngine.DownloadFailed += SyncEngine_DownloadFailed;
            ComponentsFactory.SyncEngine.DeleteOnClientCompleted += SyncEngine_DeleteCompleted;
            ComponentsFactory.SyncEngine.DeleteOnServerCompleted += SyncEngine_DeleteCompleted;
            ComponentsFactory.SyncEngine.DownloadCompleted += SyncEngine_DownloadCompleted;
            ComponentsFactory.SyncEngine.LocalFileUpdated += SyncEngine_LocalFileUpdated;
            ComponentsFactory.SyncEngine.ServerFileUpdated += SyncEngine_ServerFileUpdated;
            ComponentsFactory.SyncEngine.ServerFileUploaded += SyncEngine_ServerFileUpdated;
            ComponentsFactory.SyncEngine.Uploading += OnSyncEngine_Uploading;
            ComponentsFactory.SyncEngine.DisplayMessage += OnSyncEngineDisplayMessage;
            ComponentsFactory.SyncEngine.DisplayNotification += ShowNotification;
            ComponentsFactory.SyncEngine.SyncStopped += OnSyncEngineSyncStopped;
            ComponentsFactory.SyncEngine.SyncCompleted += OnSyncEngineSyncCompleted;
            ComponentsFactory.SyncEngine.FilesAdddedToSend += SyncEngine_FilesAdddedToSend;
            ComponentsFactory.SyncEngine.AskToInstallNewVersion += AskForUpdateAsync;
            ComponentsFactory.SyncEngine.NoNewVersionAvailable += SyncEngine_NoNewVersionAvailable;
            ComponentsFactory.SyncEngine.CheckForNewVersionMessage += SyncEngine_CheckForNewVersionMessage;
            ComponentsFactory.SyncEngine.FileTemporarilyUnavailableOnServer += SyncEngine_FileTemporarilyUnavailableOnServer;
            ComponentsFactory.SyncEngine.NotEnoughFreeSpace += SyncEngine_NotEnoughFreeSpace;
            ComponentsFactory.SyncEngine.LowAmountOfSpace += SyncEngine_LowAmountOfSpace;
            ComponentsFactory.SyncEngine.MessageQueueClearRequested += OnSyncEngineMessageQueueClearRequested;
            ComponentsFactory.SyncEngine.MoveFileCompleted += OnSyncEngineMoveFileCompleted;
            ComponentsFactory.SyncEngine.MoveFolderCompleted += OnSyncEngineMoveFolderCompleted;
            ComponentsFactory.SyncEngine.CantCheckForUpdateMessage += SyncEngine_CantCheckForUpdateMessage;
            ComponentsFactory.SyncEngine.RenameCompleted += SyncEngine_RenameCompleted;
            ComponentsFactory.DesktopEditProvider.NotificationRequested += BridafenEditWebServer_OnNotification;
            ComponentsFactory.DesktopEditProvider.ClientHostRequested += BridafenEditWebServer_OnClientHostPeek;
            ComponentsFactory.SecureContainersManager.Error += OnServerDisplayMessage;
            ComponentsFactory.SecureContainersManager.CreatingContainer += DispatcherShowActivityWindow;
            ComponentsFactory.SecureContainersManager.MigrationStarted += DispatcherShowActivityWindow;
            ComponentsFactory.SecureContainersManager.SetSecureContainerSucceed += SecureContainersManager_SetSecureContainerSucceed;
            ComponentsFactory.SecureContainersManager.SetSecureContainerFailed += SecureContainersManager_SetSecureContainerFailed;
            ComponentsFactory.SecureContainersManager.MigrationToSecureContainerFailed += SecureContainersManager_MigrationFailed;
            ComponentsFactory.SecureContainersManager.AskUserToCloseLockedFiles += SecureContainersManager_AskUserToCloseLockedFiles;
            ComponentsFactory.SecureContainersManager.MigrationToSyncFolderSucceed += SecureContainersManager_MigrationToSyncFolderSucceed;
        }

        private void SyncEngine_LowAmountOfSpace()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var freeSpace = string.Format("{0:n0} MB", Gallerel.Utilities.IoUtils.LowFreeSpaceAvailable);
                var msg = string.Format(CommonResource.NotEnoughFreeSpaceToSync, Gallerel.Utilities.IoUtils.LowFreeSpaceDrive, freeSpace);

                ShowNotification(msg);

            });
        }

        #endregion
    }
}
