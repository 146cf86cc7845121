using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Gallerel.L10N.StringRepository;
using Resources = Gallerel.L10N.StringRepository.Resources;
using Gallerel.Sync.Common;
using Gallerel.Utilities;
using Microsoft.Win32;
using Syncit.MessagesQueuing;
using Syncit.Model;
using Syncit.MVVMCore;
using System.ComponentModel.Design;
using System.Windows.Forms;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace Syncit.ViewModel
{
    public partial class BridafenViewModel : BindableBase
    {
        #region Public Methods

        public void OnTokenExpired(string driveLetter)
        {
            AsyncVoidOnTokenExpired(driveLetter);
        }

        /// <summary>
        /// Secure container folders are set for the given drive and saved before authorization, so
        /// the new sign-in and the restarted sync use that drive.
        /// </summary>
        private async Task AsyncVoidOnTokenExpired(string driveLetter)
        {
            ComponentsFactory.Configuration.SetSecureContainerFolders(driveLetter);
            await ComponentsFactory.Configuration.Save();
            CallAuthorize();

            await StartSync();
        }

        public async Task<bool> AskForUpdateAsync()
        {
            bool isUpdateRequested = false;

            // The message box completes tcs when either button is chosen, so the await returns
            // only after the user answers; No also starts closing the app.
            var tcs = new TaskCompletionSource<bool>();
            var messageBoxData = new MessageBoxAction
            {
                Buttons = MessageBoxButton.YesNo,
                YesButtonCaption = Resources.Common.CommonResource.BtnInstall,
                NoButtonCaption = Resources.Common.CommonResource.BtnCancel,
                YesAction = () => { isUpdateRequested = true; },
                NoAction = () => { CloseApp(); },
                ActionCompletionSource = tcs
            };

            // ShowAlways is used so the update prompt is shown regardless of the notification
            // setting.
            MessagesQueuing.MessagesQueue.Instance.ShowAlways(Resources.Common.CommonResource.NewVersionAvailable, messageBoxData);

            await tcs.Task;
            return isUpdateRequested;
        }

        public void ResetsForLoggedOut() //bug_58444
        {
            AsyncVoidResetsForLoggedOut();
        }

        private async void AsyncVoidResetsForLoggedOut()
        {
            _isTokenExpired = true;
            await ResetsForLoggedOutState();
            TryLockSecureContainer(false);
        }

        public void OnRemoteWipe(string remoteWipeToken)
        {
            AsyncVoidOnRemoteWipe(remoteWipeToken);
        }

        /// <summary>
        /// Order matters: the token is marked expired and sync is stopped before anything is
        /// erased, so the engine does not upload deletions or re-download files while the wipe
        /// runs.
        /// </summary>
        private async void AsyncVoidOnRemoteWipe(string remoteWipeToken)
        {
            _isTokenExpired = true;
            await ComponentsFactory.SyncEngine.Stop(StopSyncReason.UserRequested);
            await ResetsForPreWipe();

            // Watchers are disabled before deleting so the erase itself is not picked up as local
            // changes.
            ComponentsFactory.SyncEngine.DisableWatchers(true);

            // A login that uses secure containers wipes only the containers; otherwise the sync
            // folder and application data files are wiped instead.
            bool isSecureContainersBeWiped = ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer();
            if (isSecureContainersBeWiped)
            {
                ComponentsFactory.SecureContainersManager.WipeContainers();
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(ComponentsFactory.Configuration.SyncFolder))
                {
                    ComponentsFactory.Logger.WriteLine(Severity.Information, $"Wiping SyncFolder '{ComponentsFactory.Configuration.SyncFolder}'");
                    IoUtils.WipeFolder(ComponentsFactory.Configuration.SyncFolder);
                }

                DeleteApplicationDataFiles(deleteProfile: true);
            }

            // The server is told the wipe is done only after local data is erased, and before the
            // logged-out state is reset.
            ComponentsFactory.Server.ConfirmWipe(remoteWipeToken);

            await ResetsForLoggedOutState();
        }

        #region Appnotybox Tooltip Delete Button Action

        public void OnDriveDeleteAction(string fullpath)
        {
            // The balloon is shown only when desktop notifications are on; the folder removal
            // below always runs.
            if (ComponentsFactory.Configuration.DesktopNotifyCheck == true)
            {
                string productName = string.Format(Resources.Common.CommonResource.KitedriveNotificationBrAppName, ComponentsFactory.Brandable.ProductName);

                AppNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                AppNotifyIcon.BalloonTipText = "\"" + Path.GetFileName(fullpath) + "\" " +
                                               Resources.Common.CommonResource.BalloonTipDelete;
                AppNotifyIcon.BalloonTipTitle = productName;
                // _balloonTipData is cleared under the same lock used for balloon data, so a click
                // on this delete notice is not treated as an earlier notice.
                lock (_syncRoot)
                {
                    _balloonTipData = string.Empty;
                    AppNotifyIcon.ShowBalloonTip(1000);
                }
            }

            //Show start sync button
            StateModel.Instance.SyncNowEnabled = true;
            // The deleted item is taken out of the user's folders to sync using its rev-info style
            // path, then the root folder list is rebuilt off the UI thread.
            ComponentsFactory.FoldersToSync.RemoveUserFoldersToSync(ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            Task.Run(async () => 
                {
                    await SyncVm.PopulateRootFolders();
                });
        }
        #endregion

        public async void OnNewVersionAvailableAction(string newVersion)
        {
            ComponentsFactory.Logger.WriteLine(Severity.Information, $"Saving new version {newVersion} in the config file");
            ComponentsFactory.Configuration.CurrentVersion = newVersion;
            await ComponentsFactory.Configuration.Save();
            ComponentsFactory.Logger.WriteLine(Severity.Information, $"New version {ComponentsFactory.Configuration.CurrentVersion} is saved in the config file");
            ComponentsFactory.Logger.WriteLine(Severity.Information, "main win setting returnCode 2");

            // Return code 2 tells the caller of the app that it closed for an update; it is set
            // after the new version is saved.
            StartSyncit.ReturnCode = 2;

            await CloseApp();
        }

        #endregion
         
#if OLDER_COPY
        /// <summary>
        /// Clearing the profile and cancelling pending requests, then waiting 3 seconds, gives
        /// in-flight requests time to end before callers stop sync or delete files.
        /// </summary>
        private static async Task ResetsForPreWipe() //bug_58444
        {
            ComponentsFactory.UserProfile = null;
            ComponentsFactory.Server.CancelPendingRequests();
            await Task.Delay(3000);
        }
#endif

        public async Task Reset()
        {
            await ResetsForPreWipe();

            // Sync is stopped before the logs and application data files are deleted, then the
            // wizard starts and the user is logged off.
            await ComponentsFactory.SyncEngine.Stop(StopSyncReason.UserRequested);
            // Configurable, delete the logs
            ComponentsFactory.FolderManager.TryRemove(ComponentsFactory.ApplicationDataLogsFolder);

            DeleteApplicationDataFiles(deleteProfile: false);

            StartWizard();

            WindowsServiceProvider.LogOff();
        }

        public static async Task FullResetAtEvery20times()
        {
            // Prefix increment persists the count first; the sync logs are removed only when the
            // new count is a multiple of FullResetFrequency, e.g. with 20 the 20th, 40th and 60th
            // calls. The config is saved only on those calls, so intermediate counts live in
            // memory until another save.
            if (++ComponentsFactory.Configuration.FullResetCount % Constants.FullResetFrequency == 0)
            {
                // Configurable, delete the sync logs
                ComponentsFactory.FolderManager.TryRemove(ComponentsFactory.ApplicationDataSyncLogsFolder);
                await ComponentsFactory.Configuration.Save();
            }
        }

        public static void PauseSyncing(bool exit=false)
        {
            ComponentsFactory.Conflicts.Stop();
            // Sync is stopped only when exiting; the call is not awaited.
            if (exit)
                ComponentsFactory.SyncEngine.Stop(StopSyncReason.UserRequested);
        }
        
        /// <summary>
        /// The install path comes from the InstallPath registry value if present, otherwise from
        /// the parent folder of BooterPath with a trailing backslash. If both are empty,
        /// _installPath keeps its previous value.
        /// </summary>
        private async Task SetStartupSettings(bool autoStartOn)
        {
            try
            {
                ComponentsFactory.Logger.WriteLine(Severity.Information, $"Saving startup settings AutoStartOn = {autoStartOn}");
                RegistryKey userAutoRunKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                string appInfoSubKey = $"SOFTWARE\\{ComponentsFactory.Brandable.CompanyName}\\{ComponentsFactory.Brandable.ProductName}";
                RegistryKey userAppInfoKey = Registry.CurrentUser.OpenSubKey(appInfoSubKey, false);
                
                string installationFolder = string.Empty;

                if (userAppInfoKey != null)
                {
                    installationFolder = userAppInfoKey.GetValue("InstallPath") as string;
                }

                if (!string.IsNullOrEmpty(installationFolder))
                {
                    ComponentsFactory.Logger.WriteLine(Gallerel.Sync.Common.Severity.Information, $"InstallPath from '{appInfoSubKey}'  = {installationFolder}");
                    _installPath = installationFolder;
                }
                else if (!string.IsNullOrWhiteSpace(ComponentsFactory.Configuration.BooterPath))
                {
                    _installPath = IoUtils.GetParentDirectoryPath(ComponentsFactory.Configuration.BooterPath) + "\\";
                    ComponentsFactory.Logger.WriteLine(Gallerel.Sync.Common.Severity.Information, $"InstallPath from '{appInfoSubKey}' was empty. Setting as Config.UserConfig.BooterPath  = {ComponentsFactory.Configuration.BooterPath}");
                }
                else
                {
                    ComponentsFactory.Logger.WriteLine(Gallerel.Sync.Common.Severity.Information, "BooterPath is empty!");
                }
                
                if (autoStartOn)
                {
                    if (userAutoRunKey != null)
                    {
                        // The path is quoted so spaces in the install folder work; -starthidden
                        // starts the app without its window at logon.
                        string autoStartPath = "\"" + _installPath + ComponentsFactory.Brandable.ProductName + ".exe\" -starthidden";
                        userAutoRunKey.SetValue(ComponentsFactory.Brandable.ProductName, autoStartPath);
                        ComponentsFactory.Logger.WriteLine(Gallerel.Sync.Common.Severity.Information, $"AutoStartPath in 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run' set to  = {autoStartPath}");
                    }

                    ComponentsFactory.Configuration.SystemStartupCheck = true;
                }

                else
                {
                    if (userAutoRunKey != null)
                    {
                        // DeleteValue throws when the value is absent, so it is checked first.
                        if (userAutoRunKey.GetValue(ComponentsFactory.Brandable.ProductName) != null)
                        {
                            userAutoRunKey.DeleteValue(ComponentsFactory.Brandable.ProductName);
                            ComponentsFactory.Logger.WriteLine(Gallerel.Sync.Common.Severity.Information, "AutoStartPath in 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run' deleted");
                        }
                    }

                    ComponentsFactory.Configuration.SystemStartupCheck = false;
                }

                await ComponentsFactory.Configuration.Save();

                userAutoRunKey?.Close();
            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex, "The clinet cannot update the registry.  Make sure the current user can add/update the 'bridafen' string value in the HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
            }
        }

#if OLDER_COPY
        private async Task CloseApp()
        {
            await Conflicts.Instance.Stop();
        }
#endif
    }
}
