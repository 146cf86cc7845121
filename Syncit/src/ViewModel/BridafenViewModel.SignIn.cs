/*
 * Handles sign-in, startup, connectivity changes and secure-container drive-letter changes for the
 * sync client. SignIn branches on whether the profile requires a secure container. One branch
 * checks the system, optionally migrates data and sets up the container. The other records the
 * last sync folder, clears the secure-container folders in configuration, and then either migrates
 * back to the sync folder or authorizes and starts syncing. At startup the saved access token is
 * restored and, if missing or expired, the logged-out state is applied and _isTokenExpired is set,
 * which SignIn later reads and clears. On most failed checks the code calls
 * ShutdownApplication(-1) and returns at once.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Gallerel.Sync.Common;
using Gallerel.L10N.StringRepository.Resources.Common;
using Syncit.MVVMCore;
using Syncit.Model;
using Syncit.MessagesQueuing;

namespace Syncit.ViewModel
{
    /// <summary>
    /// Represents the Bridafen View Model.
    /// </summary>
    public partial class BridafenViewModel : BindableBase
    {
        #region UI Data Methods

        /// <summary>
        /// Because this is async void, callers cannot await it. When Profile is set, the argument
        /// is replaced by the current sign-in from UsersSignIns; when Profile is null the argument
        /// is not read.
        /// </summary>
        public async void SignIn(UserSignIn userSignIn)
        {
            // Reset on every call; it becomes true only when the user accepts a location change in
            // the non-container branch.
            _folderChangeAccepted = false;

            if (Profile != null)
            {
                // The configuration's user and client id are set from the profile before the queue
                // is cleared and the current sign-in is fetched.
                var configuration = ComponentsFactory.Configuration;
                configuration.User = Profile.UserId;
                configuration.UserClientId = Profile.UserClientId;
                ComponentsFactory.SyncEngine.ClearFsqQueue();

                userSignIn = ComponentsFactory.UsersSignIns.GetCurrentUserSignIn();

                if (Profile.SecureContainerRequired)
                {
                    ComponentsFactory.Logger.WriteLine(Severity.Information, "Profile Setting UseSecureContainer is true");
                    // If yes => Set Secure Container per use (until KS say the user is not allow to use SecureContainer)
                    userSignIn.IsProfileRequiredSecureContainer = true;
                    // When UseEmptyUserIsSyncEnabled is set, the empty-user sign-in's sync flag
                    // overrides the stored one before Save persists it.
                    if (StateModel.Instance.UseEmptyUserIsSyncEnabled)
                    {
                        userSignIn.IsSyncEnabled = ComponentsFactory.UsersSignIns.EmptyUserSignIn.IsSyncEnabled;
                    }

                    // The Is BridafenProfileRequiredSecureContainer is needed to be set on the UserSignIn object
                    // before calling Save.
                    ComponentsFactory.UsersSignIns.Save();

                    // The container is created or mapped only when sync is enabled; otherwise only
                    // a warning is logged.
                    if (userSignIn.IsSyncEnabled)
                    {
                        if (!IsSystemOkForSecureContainer())
                        {
                            // error message is already displayed in the IsSystemOkForSecureContainer
                            ShutdownApplication(-1);
                            return;
                        }

                        // Any exception from the migration check or container setup is logged,
                        // shown as a blocking message, and ends in shutdown.
                        try
                        {
                            string sourceDriveLetter;

                            // If migration into the container is needed, the user must confirm;
                            // declining logs out with true and then shuts down.
                            if (ComponentsFactory.UsersSignIns.IsMigrationToSecureContainerNeeded(out sourceDriveLetter))
                            {
                                if (!IsUserReadyToMigrate(true))
                                {
                                    LogOut(true);
                                    ShutdownApplication(-1);
                                    return;
                                }
                            }

                            // A failed container setup shuts down and ends the sign-in.
                            if (!ComponentsFactory.SecureContainersManager.SetSecureContainer())
                            {
                                ShutdownApplication(-1);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            ComponentsFactory.Logger.LogException(ex, string.Empty);
                            MessagesQueue.ShowBlockingMessage(ex.Message);
                            ShutdownApplication(-1);
                            return;
                        }
                    }
                    else
                    {
                        ComponentsFactory.Logger.WriteLine(Severity.Warning, "SyncEnabled is off. The SecureContainer will not be created or mapped.");
                    }
                }
                else
                {
                    ComponentsFactory.Logger.WriteLine(Severity.Information, "Profile Setting UseSecureContainer is false");
                    // Else => Bridafen never set the user has to work with Secure Container
                    userSignIn.IsProfileRequiredSecureContainer = false;
                    if (StateModel.Instance.UseEmptyUserIsSyncEnabled)
                    {
                        userSignIn.IsSyncEnabled = ComponentsFactory.UsersSignIns.EmptyUserSignIn.IsSyncEnabled;
                    }

                    // Example: the previous sign-in was user A on server S, and the new one is
                    // user B on S with sync enabled, so a location change is proposed. If it is
                    // accepted, the method authorizes and returns early, which skips Update and
                    // the _isTokenExpired reset. If it is not accepted, control falls through to
                    // the next block.
                    if ((_previousUserSignIn != null) && userSignIn.IsSyncEnabled &&
                        (_previousUserSignIn.User != userSignIn.User && _previousUserSignIn.Server == userSignIn.Server))
                    {
                        bool updatedSuccessfully = await AccountVm.ProposeLocationChange();
                        if (updatedSuccessfully)
                        {
                            _folderChangeAccepted = true;
                            SetApplicationDataFiles();
                            CallAuthorize();
                            return;
                        }
                    }

                    if (userSignIn.IsSyncEnabled)
                    {
                        // A matching user and server passes true as the first argument. No
                        // previous sign-in, another user or another server passes false.
                        if ((_previousUserSignIn != null) && (_previousUserSignIn.User == userSignIn.User) && (_previousUserSignIn.Server == userSignIn.Server))
                        {
                            ComponentsFactory.UsersSignIns.UpdateLastSyncFolderInUserSignIn(true, false);
                        }
                        else
                        {
                            ComponentsFactory.UsersSignIns.UpdateLastSyncFolderInUserSignIn(false, false);
                        }
                        ComponentsFactory.UsersSignIns.Save();

                        // Because last user is using Secure Container the SecurdContainers.json field should be reseted in order the will have sc field as empty on login
                        ComponentsFactory.Configuration.SetSecureContainerFolders(string.Empty);
                        // The cleared container folders are saved before the migration check, so
                        // the configuration no longer lists them whichever path follows.
                        await ComponentsFactory.Configuration.Save();

                        // Migration back to the sync folder runs only when the current login uses
                        // a container and migration is needed; otherwise the normal
                        // authorize-and-sync path runs.
                        if (ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer() && ComponentsFactory.UsersSignIns.IsMigrationToSyncFolderNeeded())
                        {
                            ComponentsFactory.Logger.WriteLine(Severity.Information, "The client currently in the SC mode. Migrating to the Sync Folder");
                            // Each failed check below requests shutdown and ends the sign-in, so
                            // nothing after it runs.
                            if (!IsSystemOkForSecureContainer())
                            {
                                // error message is already displayed in the IsSystemOkForSecureContainer
                                ShutdownApplication(-1);
                                return;
                            }

                            if(!IsUserReadyToMigrate(false))
                            {
                                ShutdownApplication(-1);
                                return;
                            }
                            
                            if (!ComponentsFactory.SecureContainersManager.MigrateToSyncFolder())
                            {
                                // We can't show further info becuase of sdk limitations
                                OnServerDisplayMessage(String.Format(CommonResource.MigrationFailed, string.Empty, ComponentsFactory.Brandable.ProductName, ComponentsFactory.Configuration.SyncFolder), false);
                                ShutdownApplication(-1);
                                return;
                            }

                            // On a successful migration only the folder message is cleared; this
                            // path neither authorizes nor starts syncing, and goes on to Update.
                            StateModel.Instance.SyncFolderMessage = null;
                        }
                        else
                        {
                            // Data files are set before authorizing, and sync is awaited last, so
                            // StartSync sees the state left by those calls.
                            SetApplicationDataFiles();
                            CallAuthorize();
                            await StartSync();
                        }
                    }
                }

                // Without a running WPF application there is no UI state to refresh, so the method
                // returns and _isTokenExpired stays as it was.
                if (System.Windows.Application.Current == null)
                {
                    return;
                }

                if (userSignIn.IsSyncEnabled)
                {
                    StateModel.Instance.SyncNowEnabled = true;
                }
                // Update runs after SyncNowEnabled is set, so the refresh sees the new flag.
                Update();
            }
            else
            {
                // With no profile the user is signed out. The alert is suppressed when startup
                // found the token missing or expired, because that case is an expected logged-out
                // state.
                await SignOut();
                if (!_isTokenExpired)
                {
                    String message = string.Format(CommonResource.UnableToSignIn, ComponentsFactory.Configuration.Auth, CommonResource.YOUR_SYS_ADMIN);
                    MessagesQueue.Instance.ShowAlways(message);
                }
            }
            // Cleared so that a later failed sign-in shows the alert again.
            _isTokenExpired = false;
        }

        private static async Task StartSync()
        {
            // Sync starts only when it is enabled and the sync folder has been verified; otherwise
            // the call does nothing.
            if (StateModel.Instance.SyncEnabled && StateModel.Instance.IsSyncFolderVerified)
            {
                await ComponentsFactory.SyncEngine.StartSync();
            }
        }

        #endregion UI Data Methods

        #region Startup

        /// <summary>
        /// Startup sequence; as async void, its completion cannot be awaited by the caller. Event
        /// subscriptions come first, and UI components are built on the dispatcher before the
        /// message queue starts.
        /// </summary>
        private async void InitializeHeavyComponents()
        {
            SubscribeToHeavyComponentsEvents();
            // Dispatcher.Invoke blocks until InitUiComponents has finished on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(InitUiComponents));
            ActivatedCommand = new DelegateCommand(HandleActivate);
            await MessagesQueue.Instance.StartErrorMsgsQueue();

            // An empty or whitespace sync folder falls back to the default before any folder
            // check.
            if (string.IsNullOrWhiteSpace(ComponentsFactory.Configuration.SyncFolder))
            {
                ComponentsFactory.Configuration.SyncFolder = ComponentsFactory.Configuration.DefaultSyncFolder;
            }

            // The folder is verified only for non-container logins and only when it already exists
            // on disk.
            if (!ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer() && Directory.Exists(ComponentsFactory.Configuration.SyncFolder))
            {
                Controller.VerifySyncFolder(null, false);
            }

            await Conflicts.Instance.StartConflictsQueue(ComponentsFactory.SyncEngine, ComponentsFactory.Logger);
            InitMenuItems();
            _savedLoginModuleAuthorizeEventArgs = null;

            string accessToken;
            DateTime expirationTime;
            InitAccessTokenFromRegistryAndUpdateUi(out accessToken, out expirationTime);
            await ComponentsFactory.Server.Ping();

            // A null token or an expiration earlier than now, for example one hour in the past,
            // counts as logged out. The expired flag is set, the logged-out resets run and the
            // container is locked.
            if (accessToken == null || expirationTime < DateTime.Now)
            {
                ComponentsFactory.Logger.WriteLine(Severity.Information, "AccessToken is null or expired");
                _isTokenExpired = true;
                await ResetsForLoggedOutState();
                TryLockSecureContainer(false);
                Update();
            }
            else
            {
                // A valid token is handed to the server at employee level, which PingFinished
                // checks before starting sync.
                ComponentsFactory.Server.AccessToken = accessToken;
                ComponentsFactory.Server.AuthState = AuthorizationState.EmployeeLvl;
            }

            // A false flag from the previous run makes this startup delete the application data
            // files while keeping the profile.
            if (!ComponentsFactory.Configuration.IsShutDownCorrectly)
            {
                DeleteApplicationDataFiles(deleteProfile: false);
            }

            // The flag is set to false right after the check, so the next startup reads false
            // unless something sets it to true in between.
            ComponentsFactory.Configuration.IsShutDownCorrectly = false;
            await SetStartupSettings(ComponentsFactory.Configuration.SystemStartupCheck);
            SaveCurrentVersion();
            // Background startup tasks run on the thread pool and are awaited before the
            // localization test runs.
            await Task.Run(new Action(RunBackgroundStartupTasks));
            RunL10NTest();
        }

        #endregion Startup

        #region Ping

        /// <summary>
        /// Online at employee level: the profile is fetched if missing and a token exists, the
        /// container is unlocked, and the edit provider, conflicts and sync are started. Online
        /// without that level: only the connection state is updated. Offline: sync stops with a
        /// connectivity reason, the container is locked and the user is notified.
        /// </summary>
        private async void PingFinished(ConnectivityStatus pingResult, bool isSleeping)
        {
            if (pingResult == ConnectivityStatus.Online)
            {
                if (ComponentsFactory.Server.AuthState == AuthorizationState.EmployeeLvl)
                {
                    if (Profile == null && !string.IsNullOrWhiteSpace(ComponentsFactory.Server.AccessToken))
                    {
                        Profile = ComponentsFactory.Server.GetAccountProfile();
                    }

                    TryUnlockSecureContainer();
                    ComponentsFactory.DesktopEditProvider.Start();
                    await Conflicts.Instance.Start();
                    await ComponentsFactory.SyncEngine.StartSync();
                    ComponentsFactory.DesktopEditProvider.HandleChangedConnection(true);
                }

                // Runs on the UI thread for every online result, whether or not the user is
                // authorized.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(UpdateConnectionState));
            }
            else
            {
                await ComponentsFactory.SyncEngine.Stop(StopSyncReason.InternetConnectivityError);
                TryLockSecureContainer(false);
                NotifyNoConnection(pingResult, isSleeping);
            }
        }

        #endregion Ping

        #region Secure Container Drive Letter

        /// <summary>
        /// Applies the sign-in's chosen drive letter; the activity window is hidden only after the
        /// change and update finish.
        /// </summary>
        private async void UpdateSecureContainerDriveLetter(UserSignIn userSignIn)
        {
            SetApplicationDataFiles();
            await ChangeSecureContainerDriveLetterAndUpdate(userSignIn.SecureContainerDriveLetter);
            HideActivityWindow();
        }

        /// <summary>
        /// Same steps as the update above, but passes null to reset the drive letter.
        /// </summary>
        private async void ResetSecureContainerDriveLetter()
        {
            SetApplicationDataFiles();
            await ChangeSecureContainerDriveLetterAndUpdate(null);
            HideActivityWindow();
        }

        #endregion Secure Container Drive Letter
    }
}
