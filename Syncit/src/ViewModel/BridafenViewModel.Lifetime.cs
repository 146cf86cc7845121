using System;
using System.Threading.Tasks;
using System.Windows;
using Gallerel.FSSync;
using Gallerel.Sync.Common;
using Syncit.Model;
using Syncit.MVVMCore;
using Syncit.View;

namespace Syncit.ViewModel
{
    /// <summary>
    /// Closing, restarting and signing in again, and the smaller handlers the tray and the
    /// engine's events call.
    /// </summary>
    public partial class BridafenViewModel : BindableBase
    {
        public event Action OnLogInRequested;

        /// <summary>
        /// Closes the program without asking (WM_EXITBRIDAFEN, restart).
        /// </summary>
        internal async void Exit()
        {
            await CloseApp();
        }

        /// <summary>
        /// The launcher starts the program again on return code 2.
        /// </summary>
        private void Restart()
        {
            StartSyncit.ReturnCode = 2;
        }

        /// <summary>
        /// The engine extracts a new version on the download's thread; the restart closes windows,
        /// so it runs on the UI thread.
        /// </summary>
        private void OnNewVersionExtracted(string newVersion)
        {
            Application.Current?.Dispatcher.Invoke(() => OnNewVersionAvailableAction(newVersion));
        }

        private void OnClose()
        {
            Application.Current.Dispatcher.Invoke(Shutdown);
        }

        protected void Authorize(AuthInitiationReason reason)
        {
            ComponentsFactory.Logger.WriteLine(Severity.Info, "Authorize: " + reason);
            Authorize();
        }

        private Task HandleShowLoginModuleClick()
        {
            Authorize(AuthInitiationReason.UserInvoked);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Resets to the signed-out state; with signInAgain the sign-in window opens again.
        /// </summary>
        private async Task SettingsVM_OnLoggedOut(bool signInAgain = true)
        {
            await ResetsForLoggedOutState();
            if (signInAgain)
            {
                Application.Current.Dispatcher.Invoke(() => Authorize(AuthInitiationReason.UserInvoked));
            }
        }

        private void ResetViewsForLoggedOutState()
        {
            SetSignedOutState();
        }

        private Task<bool> CheckSyncFolder(string syncFolder)
        {
            Controller.VerifySyncFolder(syncFolder, false);
            return Task.FromResult(StateModel.Instance.IsSyncFolderVerified);
        }

        private LoginInfo GetLoginInfo(LoginModuleAuthorizeEventArgs e)
        {
            return new LoginInfo
            {
                User = ComponentsFactory.Configuration.User,
                Server = ComponentsFactory.Configuration.Auth,
                Token = e.Token
            };
        }

        /// <summary>
        /// After signing out of a secure-container login, the files move back to the sync folder.
        /// </summary>
        private void ExecuteMoveFilesHandleApp()
        {
            if (!ComponentsFactory.SecureContainersManager.MigrateToSyncFolder())
            {
                ShutdownApplication(-1);
            }
        }

        private void InitUiComponents()
        {
            Update();
        }

        private void UpdateConnectionState()
        {
            NotifyNoConnection(ConnectivityStatus.Ok);
        }

        private void RunBackgroundStartupTasks()
        {
            FullResetAtEvery20times().Wait();
        }

        /// <summary>
        /// Marks the sync folder for Explorer and starts the overlay-icon server.
        /// </summary>
        private async void InitializeShellExt()
        {
            var configuration = ComponentsFactory.Configuration;
            if (!string.IsNullOrWhiteSpace(configuration.SyncFolder))
            {
                await new FsStorageManager().SetShellExtenstions(configuration.SyncLocation, configuration.ShellExtenstions.IsMenuOnly);
            }

            SetOverlayHandler();
        }

        /// <summary>
        /// After a reset the program starts over as on first run: the main window, then sign-in.
        /// </summary>
        private void StartWizard()
        {
            ShowMainWindow();
            Application.Current.Dispatcher.Invoke(() => Authorize(AuthInitiationReason.UserInvoked));
        }

        private void SyncEngine_SyncFailureDetected(string message)
        {
            ShowNotification(message);
        }

        private void OnSyncEngineNotifySyncResult(string message)
        {
            FooterVm.SetStatus(message, Visibility.Hidden);
        }

        private void OnSyncEngineSyncFailed(string message)
        {
            MessagesQueuing.MessagesQueue.Instance.ShowAlways(message);
        }
    }
}
