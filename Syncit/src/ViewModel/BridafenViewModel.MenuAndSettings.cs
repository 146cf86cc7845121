/*
 * Connects the tray menu, settings panel, sync engine events and Windows session switches to the
 * sync engine, configuration and child view models reached through ComponentsFactory and
 * StateModel. The fields _previousUserSignIn and _folderChangeAccepted link these handlers.
 * SettingsVM_SignInClicked records the prior sign-in, and OnSyncEnabledChanged compares it with
 * the new one to offer a sync location change. While a change is accepted but not yet confirmed,
 * Update skips refreshing SyncVm and AccountVm until OnFolderChangeConfirmed clears the flag and
 * starts sync.
 */
namespace Syncit.ViewModel
{
    using Gallerel.L10N.StringRepository.Resources.Common;
    using Gallerel.Sync.Common;
    using Gallerel.Utilities;
    using Microsoft.Win32;
    using Properties;
    using Syncit.Authentication;
    using Syncit.Model;
    using Syncit.MVVMCore;
    using Syncit.View;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Forms;

    /// <summary>
    /// It handles all the stuffs from core module.
    /// It acts as a longevity layer between core module (sync engine which fires functions) 
    /// and WPF UI (which interacts).
    /// </summary>
    public partial class BridafenViewModel : BindableBase
    {
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// Works as a toggle. An authorized user is signed out by closing the app, and anyone else
        /// starts a user-invoked authorization.
        /// </summary>
        protected async void itemSign_Click(object sender, EventArgs e)
        {
            if (StateModel.Instance.IsUserAuthorized)
            {
                await CloseApp();
            }
            else
            {
                Authorize(AuthInitiationReason.UserInvoked);
            }
        }

        protected void itemSetting_Click(object sender, EventArgs e)
        {
            itemSetting_Click();
        }

        /// <summary>
        /// Shared by the menu event overload. The poll interval is reset before the main window is
        /// shown, and nothing is shown when no ShowMainWindow handler is attached.
        /// </summary>
        protected void itemSetting_Click()
        {
            ComponentsFactory.SyncEngine.ResetPollInterval();

            if (ShowMainWindow != null)
                ShowMainWindow();
        }

        protected void itemSendFile_Click(object sender, EventArgs e)
        {
            this.AddFilesToEmail();
        }

        private static async void OnSyncNowMenuItemClick(object sender, EventArgs e)
        {
            await StartSync();
        }

        protected void itemSyncFolder_Click(object sender, EventArgs e)
        {
            // The sync location is wrapped in quotes so a path containing spaces reaches explorer
            // as a single argument.
            Process.Start("explorer.exe", "\"" + ComponentsFactory.Configuration.SyncLocation + "\"");
        }

        protected void itemOpenWeb_Click(object sender, EventArgs e)
        {
            Process.Start("https://" + ComponentsFactory.Configuration.Auth.Trim().ToLower());
        }

        /// <summary>
        /// Store Path
        /// </summary>
        public string GetUserDataPath()
        {
            // Creates the folder on first use so callers can write into the returned path straight
            // away; later calls just return the same path.
            string userDataFolder = Path.Combine(IoUtils.GetApplicationDataFolder(), ComponentsFactory.Configuration.CompanyPlusProductNamePathEnding());

            if (!Directory.Exists(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            return userDataFolder;
        }

        protected void SyncEngineDownloadingNewFile(string fullpath)
        {
            // The downloaded path is always added to the submenu; the desktop notification appears
            // only when DesktopNotifyCheck is set.
            AddSubmenuitems(fullpath);

            if (ComponentsFactory.Configuration.DesktopNotifyCheck)
            {
                ShowNotification(CommonResource.Downloading + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            }
        }

        protected void SyncEngine_Conflict(ConflictQueueItem conflict)
        {
            // Sync now is re-enabled before the conflict is queued for the user to resolve.
            EnabledSyncNowMenuItem(true);

            Conflicts.Instance.QueueItem(conflict);
        }

        protected void OnSyncEngineAuthorizeEvent(AuthorizeEventArgs e)
        {
            // Credentials are persisted only while the user is authorized, but AuthState is
            // updated in every case.
            if (StateModel.Instance.IsUserAuthorized)
            {
                // Guid and token are stored protected in configuration, while the server receives
                // the token unprotected as its access token.
                ComponentsFactory.Configuration.Guid = Cryptography.ProtectString(e.Guid);
                ComponentsFactory.Configuration.Image1 = Cryptography.ProtectString(e.Token);
                ComponentsFactory.Configuration.CheckUpdate = e.Expire;
                ComponentsFactory.Server.AccessToken = e.Token;
                ComponentsFactory.Configuration.User = e.UserId;
                ComponentsFactory.Configuration.AppId = e.AppId;
                ComponentsFactory.Configuration.UserClientId = e.UserClientId;
                // Wait blocks until the configuration has been saved before AuthState is changed.
                ComponentsFactory.Configuration.Save().Wait();
            }
            ComponentsFactory.Server.AuthState = e.State;
        }

        /// <summary>
        /// Updates the _viewModel with a new data
        /// </summary>
        private void Update()
        {
            // While an accepted folder change is pending, the view models are not refreshed; only
            // sync now is enabled.
            if (!_folderChangeAccepted)
            {
                SyncVm.Update(true, false);
                AccountVm.Update();
            }
            else
            {
                StateModel.Instance.SyncNowEnabled = true;
            }
        }

        protected async void SettingsVM_SignInClicked()
        {
            // Acts only when signed in. The current sign-in is saved before closing so
            // OnSyncEnabledChanged can later tell whether the next user differs on the same
            // server.
            if (StateModel.Instance.IsSignedIn)
            {
                _previousUserSignIn = ComponentsFactory.UsersSignIns.GetCurrentUserSignIn();
                await CloseApp();

                Authorize(AuthInitiationReason.UserInvoked);
            }
        }

        /// <summary>
        /// Check Update
        /// </summary>
        private void AutoCheckForUpdate(object state)
        {
            // Makes sure we don't check for an update when user is not signed in. In ordinary cicumstances this shouldn't be even called.
            if (StateModel.Instance.IsUserAuthorized && !ComponentsFactory.Configuration.DisableBridafenAutoUpdate)
            {
                Helper.LogVersionUserAndLocaleInfo(false);

                // The button stays disabled until EnableCheckForUpdatesButton sets it back.
                AccountVm.CheckForUpdatesButtonEnabled = false;
                ComponentsFactory.SyncEngine.CheckForUpdate(false);
            }
        }

        /// <summary>
        /// Manully check update
        /// </summary>
        protected void SettingsVM_CheckForUpdatesClicked()
        {
            if (StateModel.Instance.IsUserAuthorized && !ComponentsFactory.Configuration.DisableBridafenAutoUpdate)
            {
                Helper.LogVersionUserAndLocaleInfo(false);

                AccountVm.CheckForUpdatesButtonEnabled = false;
                // Passing true marks this check as user-requested, unlike the automatic one.
                ComponentsFactory.SyncEngine.CheckForUpdate(true);
            }
        }

        /// <summary>open proxy window
        /// 
        /// </summary>
        private void SettingsVM_EditProxyClicked()
        {
            // ShowDialog blocks until the proxy window closes, so the proxy button is refreshed
            // only after any edits are made.
            _proxyWindow = new Proxy();
            if (_proxyWindow != null)
            {
                _proxyWindow.ShowDialog();
                AccountVm.UpdatedProxyButton();
            }
        }

        public System.Windows.Input.ICommand ActivatedCommand { get; set; }

        /// <summary>
        /// Window activation logs and resets the poll interval, turning adaptive polling off.
        /// </summary>
        public void HandleActivate()
        {
            ComponentsFactory.Logger.WriteLine(Severity.Verbose, "Active windows: Adaptive polling turned off.");
            ComponentsFactory.SyncEngine.ResetPollInterval();
        }

        private void SetConnectedState()
        {
            FooterVm.SetStatus(CommonResource.Connected, Visibility.Hidden, Visibility.Collapsed);

            AppNotifyIcon.Icon = Resources.product;
    }
    
    private void CreateActivityWindow()
    {
      // Created hidden so the window exists before it is shown.
      _activityWindow = new Activity()
      {
        Visibility = Visibility.Hidden
      };
    }
    
    private void ApplyOverlayHandler()
    {
      SetOverlayHandler();
    }
    
    private void EnableCheckForUpdatesButton()
    {
      AccountVm.CheckForUpdatesButtonEnabled = true;
    }

        private async void HandleConnectionRetry(int retryCount)
        {
            // A retry count of 0 stops the engine with an Error reason, and 1 reports a lost
            // connection to the desktop edit provider; any other count does nothing.
            switch (retryCount)
            {
                case 0:
                    await ComponentsFactory.SyncEngine.Stop(StopSyncReason.Error);
                    break;
                case 1:
                    ComponentsFactory.DesktopEditProvider.HandleChangedConnection(false);
                    break;
            }
        }

        private async void OnSyncEnabledChanged(bool enabled)
        {
            UpdateMenuItemsEnabling(enabled);
            if (enabled)
            {
                UserSignIn currentUserSignIn = ComponentsFactory.UsersSignIns.GetCurrentUserSignIn();
                // The location change is offered only if a previous sign-in was recorded, the new
                // sign-in has sync enabled, and the user differs on the same server.
                // ProposeLocationChange is evaluated last, so the prompt appears only when the
                // other checks pass. Accepting it sets _folderChangeAccepted and returns early,
                // leaving the sync start to OnFolderChangeConfirmed.
                if (_previousUserSignIn != null
                    && currentUserSignIn.IsSyncEnabled
                    && _previousUserSignIn.User != currentUserSignIn.User
                    && _previousUserSignIn.Server == currentUserSignIn.Server
                    && await AccountVm.ProposeLocationChange())
                {
                    StateModel.Instance.SyncNowEnabled = true;
                    _folderChangeAccepted = true;
                    SetApplicationDataFiles();
                    CallAuthorize();
                    SyncVm.Update(false, false);
                    return;
                }
            }

            // Otherwise the view models are refreshed, and sync starts only when StateModel
            // reports it is ready.
            Update();
            if (!StateModel.Instance.IsReadyToSync)
                return;
            await StartSync();
        }

        private async void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            SessionSwitchReason reason = e.Reason;
            try
            {
                // Secure container handling applies only on Windows 7 with a login that uses a
                // secure container; in every other case only the desktop edit provider is started
                // or stopped.
                bool usesSecureContainer = IoUtils.IsWindows7() && ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer();
                string lockMessage;

                // Connect cases unlock the container before starting sync, and disconnect cases
                // stop sync before locking it. Any other reason, such as a lock or logon, is
                // ignored.
                switch (reason)
                {
                    case SessionSwitchReason.ConsoleConnect:
                        ComponentsFactory.Logger.WriteLine(Severity.Info, "Console Connect");
                        ComponentsFactory.DesktopEditProvider.Start();
                        if (usesSecureContainer)
                        {
                            ComponentsFactory.SecureContainersManager.UnlockSecureContainer();
                            await ComponentsFactory.SyncEngine.StartSync();
                        }
                        break;
                    case SessionSwitchReason.ConsoleDisconnect:
                        ComponentsFactory.Logger.WriteLine(Severity.Info, "Console Disconnect");
                        ComponentsFactory.DesktopEditProvider.Stop();
                        if (usesSecureContainer)
                        {
                            await ComponentsFactory.SyncEngine.Stop(StopSyncReason.UserRequested);
                            // The lock message returned through the out parameter is not used.
                            ComponentsFactory.SecureContainersManager.LockSecureContainer(out lockMessage, false);
                        }
                        break;
                    case SessionSwitchReason.RemoteConnect:
                        ComponentsFactory.Logger.WriteLine(Severity.Info, "Remote Connect");
                        ComponentsFactory.DesktopEditProvider.Start();
                        if (usesSecureContainer)
                        {
                            ComponentsFactory.SecureContainersManager.UnlockSecureContainer();
                            await ComponentsFactory.SyncEngine.StartSync();
                        }
                        break;
                    case SessionSwitchReason.RemoteDisconnect:
                        ComponentsFactory.Logger.WriteLine(Severity.Info, "Remote Disconnect");
                        ComponentsFactory.DesktopEditProvider.Stop();
                        if (usesSecureContainer)
                        {
                            await ComponentsFactory.SyncEngine.Stop(StopSyncReason.UserRequested);
                            ComponentsFactory.SecureContainersManager.LockSecureContainer(out lockMessage, false);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here and not rethrown out of the event handler.
                ComponentsFactory.Logger.LogException(ex, "Exception handling Fast User Switch");
            }
        }

        private async void CloseForRestart()
        {
            // The return code is set before CloseApp so it is already in place when the
            // application exits.
            StartSyncit.ReturnCode = 2;
            await CloseApp();
        }

        private async void OnSyncLocationChanged()
        {
            // The old location is read before UpdateAllField and SetApplicationDataFiles run. If
            // it was empty or whitespace, only the fields and data files are set up, with no
            // update or sync.
            string oldSyncLocation = ComponentsFactory.Configuration.SyncLocation;
            
            UpdateAllField();
            SetApplicationDataFiles();
            if (!string.IsNullOrWhiteSpace(oldSyncLocation))
            {
                Update();
                await StartSync();
            }
        }

        private async void OnFolderChangeConfirmed()
        {
            // The flag is cleared first so the following Update refreshes SyncVm and AccountVm
            // instead of only enabling sync now.
            _folderChangeAccepted = false;
            SetApplicationDataFiles();
            CallAuthorize();
            Update();
            await StartSync();
        }

        private async void OnSyncFolderReady()
        {
            // An empty or whitespace sync folder leaves everything untouched.
            if (!string.IsNullOrWhiteSpace(StateModel.Instance.SyncFolder))
            {
                SetApplicationDataFiles();
                await StartSync();
            }
        }

        private void SetSignedOutState()
        {
            AppNotifyIcon.Icon = Resources.disconnected;
            LoadingVisibility = Visibility.Collapsed;

            // The footer shows the not-connected message formatted with the account host name.
            FooterVm.SetStatus(string.Format(CommonResource.NotConnected, AccountVm.HostName), Visibility.Hidden, Visibility.Collapsed);
            _itemSign.Text = CommonResource.SignInMenu;

            _itemSendFile.Enabled = false;
            StateModel.Instance.SyncNowEnabled = false;
            // Expects _previousUserSignIn to be set, because its IsSyncEnabled value becomes the
            // current sync-enabled state.
            StateModel.Instance.SyncEnabled = _previousUserSignIn.IsSyncEnabled;

            Update();
            // Open conflict forms are closed last, after the view models have been refreshed.
            Conflicts.Instance.CloseForms();
        }
        
    }
}
