/*
 * Handles application shutdown, sign-in, sign-out and the view model's reaction to authorization
 * state changes. CloseApp tears down the windows, sync engine, conflict handling and message queue
 * in sequence before shutting the process down. The sign-in menu item toggles between LogIn and
 * LogOut depending on whether the user is authorized. LogIn pings the server and authorizes only
 * when connected, while SignOut and ResetsForLoggedOutState clear the token, the profile, sync
 * state and stored user fields before resetting the views on the UI dispatcher. OnAuthStateChanged
 * updates the footer status, tray icon and menu items from each new authorization state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Gallerel.Sync.Common;
using Syncit.Model;
using Syncit.View;
using Syncit.MVVMCore;
using System.Configuration;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Utilities;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Syncit.MessagesQueuing;
using System.Diagnostics.CodeAnalysis;

namespace Syncit.ViewModel
{    
    /// <summary>
    /// ========== ViewModel - Application ==========
    /// Description: The ViewModel represents the model in a way that makes it easy to bind to properties and commands.
    /// It exposes public properties and commands. 
    /// ViewModel queries the Model; the Model merely notifies the ViewModel that an operation has finished.
    /// Command controller logic classes are used to manipulate the Model.
    /// </summary>
    public partial class BridafenViewModel : BindableBase
    {
        /// <summary>
        /// Events are unsubscribed before any teardown step runs. The steps after that run one
        /// after another, each asynchronous stop is awaited, and the process exits with code 0 at
        /// the end.
        /// </summary>
        private async Task CloseApp()
        {
            ComponentsFactory.Logger.WriteLine(Severity.Verbose, "CloseApp");

            UnsubscribeFromEvents();

            try
            {
                // A failure to lock the container is swallowed so that it cannot stop the windows
                // and services below from being shut down.
                TryLockSecureContainer(true);// if we're closing we should lock the container
            }
            catch { } // be silent if this fails

            if (_activityWindow != null)
            {
                _activityWindow.CancelClosing = false; // setting this to false allows to close the Activity window, if you are signed out.
                _activityWindow.Close();
            }

            if (_emailWindow != null)
                _emailWindow.Close();

            if (_helpWindow != null)
                _helpWindow.Close();

            if (_proxyWindow != null)
                _proxyWindow.Close();

            // The sync engine, desktop edit provider, conflict handler and message queue are
            // stopped in this order before the conflict forms and tray icon are removed.
            await ComponentsFactory.SyncEngine.Stop(StopSyncReason.RootFolderInvalid);
            ComponentsFactory.DesktopEditProvider.Stop();
            await Conflicts.Instance.Stop();

            Conflicts.Instance.CloseForms();

            await MessagesQueue.Instance.Stop();

            if (AppNotifyIcon != null)
                AppNotifyIcon.Visible = false;

            // Authorization is reset to Initial before the overlay handler closes and OnClose
            // runs.
            ComponentsFactory.Server.AuthState = AuthorizationState.Initial;

            if (_iconOverlayHandler != null)
                _iconOverlayHandler.Close();

            OnClose();

            ComponentsFactory.Logger.WriteLine(Severity.Verbose, "CloseApp Done");
            ShutdownApplication(0);
        }


        /// <summary>
        /// Because this exit handler is async void, it returns to the caller at the first await, so
        /// the caller does not wait for CloseApp to complete.
        /// </summary>
        protected async void OnAppExit(object sender, ExitEventArgs e)
        {
            await CloseApp();
        }


        /// <summary>
        /// Listeners are notified first. Without a configured Auth value, the user is asked for a
        /// host name. Otherwise the item signs out an authorized user and signs in one who is not.
        /// </summary>
        private async void OnLogInItem()
        {
            if (OnLogInRequested != null)
                OnLogInRequested();

            if (!string.IsNullOrEmpty(ComponentsFactory.Configuration.Auth))
            {
                if (Model.StateModel.Instance.IsUserAuthorized) //dont proceed if already signed in.
                    LogOut(false);
                else
                    await LogIn();
            }
            else
            {
                // The host name prompt is shown with the product name formatted into it.
                MessagesQueue.Instance.ShowAlways(string.Format(CommonResource.PleaseEnterHostName, ComponentsFactory.Brandable.ProductName));
            }
        }


        /// <summary>
        /// Returns without doing anything while authorization is in progress or already granted, so
        /// repeated clicks do not start a second authorization. Any exception is logged and not
        /// rethrown, so callers cannot tell that sign-in failed.
        /// </summary>
        public async Task LogIn()
        {
            try
            {
                if (ComponentsFactory.Server.AuthState == AuthorizationState.Authorizing || Model.StateModel.Instance.IsUserAuthorized)
                    return;

                // The ping refreshes ConnectionStatus, which is checked on the next line to choose
                // between authorizing and reporting no connection.
                await ComponentsFactory.Server.Ping();

                if (ComponentsFactory.Server.ConnectionStatus == ConnectivityStatus.Connected)
                {
                    // There is a valid Server/Account, save the info, and authorize
                    ComponentsFactory.Configuration.Device = AccountVm.DeviceName;
                    // The device name is saved to the configuration before authorization starts.
                    SaveConfigSettings();
                    Authorize();
                }
                else
                {
                    // The current connection status is passed on so that the notification can
                    // describe why the server was unreachable.
                    NotifyNoConnection(ComponentsFactory.Server.ConnectionStatus, false);
                }
            }
            catch (Exception exc)
            {
                ComponentsFactory.Logger.LogException(exc, "");
            }
        }


        /// <summary>
        /// Clears authentication, profile, sync and configuration state in a fixed order. The state
        /// is persisted before the views are reset, and any exception is logged and swallowed.
        /// </summary>
        public async Task ResetsForLoggedOutState()
        {
            try
            {
                _folderChangeAccepted = false;
                // The current sign-in is captured here, before the fields below are cleared.
                _previousUserSignIn = ComponentsFactory.UsersSignIns.GetCurrentUserSignIn();
                ComponentsFactory.Server.AuthState = AuthorizationState.Initial;
                ComponentsFactory.Server.AccessToken = string.Empty;
                ComponentsFactory.Server.ClearProfileData();
                ComponentsFactory.SyncEngine.ClearNotSyncable();
                ComponentsFactory.SyncEngine.ClearLockedFiles();
                await ComponentsFactory.SyncEngine.Stop(StopSyncReason.LogoutPressed);
                ComponentsFactory.SyncEngine.DisableWatchers(true);
                MessagesQueue.Instance.ClearMessageGatekeeper();
                ComponentsFactory.Configuration.User = string.Empty;
                ComponentsFactory.Configuration.Image1 = string.Empty;
                // CheckUpdate is set to the current time rather than cleared.
                ComponentsFactory.Configuration.CheckUpdate = DateTime.Now;
                ComponentsFactory.Configuration.Guid = string.Empty;
                await ComponentsFactory.Configuration.Save();

                // Invoke blocks until the views have been reset on the UI thread. DoEvents then
                // processes pending Windows Forms messages.
                Application.Current.Dispatcher.Invoke(() => ResetViewsForLoggedOutState());
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception exc)
            {
                ComponentsFactory.Logger.LogException(exc, "");
            }
        }


        
        /// <summary>
        /// Drops the user profile and cancels pending server requests, then waits three seconds
        /// before stopping. Failures during the stop and clear steps are logged, but the final
        /// configuration reset still runs.
        /// </summary>
        public static async Task ResetsForPreWipe()
        {
            ComponentsFactory.UserProfile = null;
            ComponentsFactory.Server.CancelPendingRequests();
            await Task.Delay(3000);

            ComponentsFactory.Logger.WriteLine(Severity.Informational, "Resetting for pre Wipe");

            try
            {
                await Stop();

                ComponentsFactory.SyncEngine.ClearNotSyncable();
                ComponentsFactory.SyncEngine.ClearLockedFiles();
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception exc)
            {
                ComponentsFactory.Logger.LogException(exc, "");
            }

            ComponentsFactory.Logger.WriteLine(Severity.Informational, "ResetsForPreWipe Done");

            // This block is outside the try, so a failed save propagates to the caller. Wait
            // blocks a thread-pool thread rather than the caller's thread.
            await Task.Run(() =>
            {
                ComponentsFactory.Configuration.Guid = string.Empty;
                ComponentsFactory.Configuration.WipeDevice = false;
                ComponentsFactory.Configuration.Save().Wait();
            });
        }


        /// <summary>
        /// Signs out of the login module, locks the container and resets authorization before
        /// clearing the rest of the logged-out state. ResetsForLoggedOutState sets AuthState to
        /// Initial again.
        /// </summary>
        public async Task SignOut()
        {
            try
            {
                _loginModule.SignOut();
                TryLockSecureContainer(true);
                ComponentsFactory.Server.AuthState = AuthorizationState.Initial;
                await ResetsForLoggedOutState();
            }
            catch (Exception exc)
            {
                ComponentsFactory.Logger.LogException(exc, "");
            }
        }


        /// <summary>
        /// For every state other than Authorized, syncing is stopped and the access token is
        /// cleared before the switch runs. Update runs at the end unless the Authorized branch
        /// returns early.
        /// </summary>
        private async void OnAuthStateChanged(AuthorizationState authState)
        {
            LoadingVisibility = Visibility.Collapsed;

            if (authState != AuthorizationState.Authorized)
            {
                await ComponentsFactory.SyncEngine.Stop(StopSyncReason.LogoutPressed);
                ComponentsFactory.Server.AccessToken = string.Empty;
            }

            switch (authState)
            {
                case AuthorizationState.Authorizing:
                    FooterVm.SetStatus(CommonResource.Connecting, Visibility.Visible, Visibility.Collapsed);
                    break;

                case AuthorizationState.Authorized:
                    // When authorization succeeds without a connection, only the activity window
                    // is cleared before Update runs.
                    _activityWindow.ClearContent();
                    if (ComponentsFactory.Server.ConnectionStatus == ConnectivityStatus.Connected)
                    {
                        FooterVm.SetStatus(CommonResource.Connected, Visibility.Hidden, Visibility.Collapsed);
                        OnConfigurationAuthChanged(ComponentsFactory.Configuration.Auth);
                        AppNotifyIcon.Icon = Properties.Resources.product;
                        AppNotifyIcon.Visible = true;
                        _itemSign.Text = CommonResource.SignOutMenu;
                        _itemSendFile.Enabled = true;
                        Profile = ComponentsFactory.Server.GetAccountProfile();

                        // Without a current WPF application, the method returns here and skips
                        // SignIn, starting the desktop edit provider and Update.
                        if (Application.Current == null)
                            return;

                        SignIn(ComponentsFactory.UsersSignIns.GetCurrentUserSignIn());
                        // The desktop edit provider is started on a thread-pool thread.
                        await Task.Run(() => ComponentsFactory.DesktopEditProvider.Start());
                    }
                    break;

                // Reverts the menu to sign-in, disables sending files and manual sync, and stops
                // the desktop edit provider.
                case AuthorizationState.Initial:
                    FooterVm.SetStatus(string.Format(CommonResource.NotConnected, AccountVm.HostName), Visibility.Hidden, Visibility.Collapsed);
                    _itemSign.Text = CommonResource.SignInMenu;
                    _itemSendFile.Enabled = false;
                    Model.StateModel.Instance.SyncNowEnabled = false;
                    ComponentsFactory.DesktopEditProvider.Stop();
                    break;

                // Failed and Expired only change the footer text, because syncing and the token
                // were already handled before the switch.
                case AuthorizationState.Failed:
                    FooterVm.SetStatus(string.Format(CommonResource.NotConnected, AccountVm.HostName), Visibility.Hidden, Visibility.Collapsed);
                    break;

                case AuthorizationState.Expired:
                    FooterVm.SetStatus(string.Format(CommonResource.NotConnected, AccountVm.HostName), Visibility.Hidden, Visibility.Collapsed);
                    break;
            }

            Update();
        }


        /// <summary>
        /// Syncs only when sync is enabled and the server is both connected and authorized. The
        /// poll interval is reset before the immediate sync starts.
        /// </summary>
        private static async Task SyncNowIfEnabled()
        {
            if (Model.StateModel.Instance.SyncEnabled && ComponentsFactory.Server.ConnectedToServerAndAuthorized)
            {
                ComponentsFactory.SyncEngine.ResetPollInterval();
                await ComponentsFactory.SyncEngine.SyncNow();
            }
        }
    }
}
