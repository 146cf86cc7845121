/*
 * Event handlers for the sync engine, server, configuration, secure-container manager and
 * desktop-edit provider, turning their events into tray balloons, queued messages, dialogs,
 * configuration changes and restarts of the sync cycle. Many handlers first return when there is
 * no current WPF Application or dispatcher, then do their UI work through a blocking
 * Dispatcher.Invoke, and finally call Windows Forms DoEvents on the thread that raised the event.
 * The balloon handlers share AppNotifyIcon and _balloonTipData, and they write that field and show
 * the tip inside one lock on _syncRoot. The secure-container handlers rewrite TargetFolders, await
 * SyncStateMachine.TheProgram(true), hide the activity window and then ask the state machine to
 * start syncing again. UnsubscribeFromEvents detaches the handlers from their sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Gallerel.L10N.StringRepository;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common;
using Gallerel.Utilities;
using Microsoft.Win32;
using Syncit.Authentication;
using Syncit.MessagesQueuing;
using Syncit.Model;
using Syncit.MVVMCore;
using Syncit.View;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Application = System.Windows.Application;

namespace Syncit.ViewModel
{
    public partial class BridafenViewModel : BindableBase
    {
        private static void SyncEngine_NotEnoughFreeSpace(string filePath)
        {
            // The queue is used on the UI thread because this handler may be raised from a sync
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // For example, a path of D:\data\big.iso gives the resource text, one space, then
                // that path.
                var message = CommonResource.NotEnoughFreeSpace + " " + filePath;
                // The suppression key is a constant and does not include the path, so suppressing
                // it hides the warning for every later file, not just this one.
                MessagesQueue.Instance.ShowAndAllowSuppress("NotEnoughFreeSpace", message);
            });
        }

        /// <summary>
        /// Runs on the raising thread without dispatcher marshalling, and one revision can trigger
        /// both messages below.
        /// </summary>
        private void SyncEngine_FileTemporarilyUnavailableOnServer(RevInfo revInfo)
        {
            // The two checks are independent, so a revision that is quarantined and also in the
            // "locked" state shows both messages.
            if (revInfo.Quarantined)
            {
                var message = string.Format(CommonResource.FileWasQuarantined, revInfo.Path);
                MessagesQueue.Instance.ShowAndAllowSuppress("FileWasQuarantined", message);
            }

            // string.Equals with two strings compares ordinally and case-sensitively, so "Locked"
            // does not match, and a null state simply yields false.
            if (string.Equals(revInfo.TemporarilyUnavailableState, "locked"))
            {
                var message = string.Format(CommonResource.DLPLockedFileMessage, revInfo.Path);
                MessagesQueue.Instance.ShowAndAllowSuppress("DLPLockedFileMessage", message);
                // Only the locked case also raises a desktop notification; the quarantine case
                // only goes to the message queue.
                ShowNotification(message);
            }
        }

        /// <summary>
        /// Removes every handler that this class attaches, so the sources no longer call into this
        /// view model after teardown.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            // A single try covers every removal, so if one throws (for example because a
            // ComponentsFactory member is null) the removals after it are skipped and the
            // exception is only logged.
            try
            {
                // The tray icon and login module may not exist, so they are checked; the
                // ComponentsFactory sources and AccountVm are used without a check.
                if (AppNotifyIcon != null)
                {
                    AppNotifyIcon.MouseClick -= notifyIcon_MouseClick;
                    AppNotifyIcon.DoubleClick -= notifyIcon_DoubleClick;
                    AppNotifyIcon.BalloonTipClicked -= notifyIcon_BalloonTipClicked;
                }
                if (_loginModule != null)
                    _loginModule.AuthorizeEvent -= OnLoginModuleAuthorizeEvent;
                ComponentsFactory.Server.ConnectionStatusChanged -= PingFinished;
                ComponentsFactory.Configuration.AuthChanged -= OnConfigurationAuthChanged;
                ComponentsFactory.Server.InvalidAccess -= OnServerInvalidAccess;
                ComponentsFactory.Server.WipeAction -= OnServerWipeAction;
                ComponentsFactory.Server.DisplayMessage -= OnServerDisplayMessage;
                ComponentsFactory.Server.LogError -= OnServerLogError;
                ComponentsFactory.Server.AuthorizationState -= OnServerAuthorizationState;
                // AuthorizationState carries two handlers, and both must be removed.
                ComponentsFactory.Server.AuthorizationState -= OnAuthStateChanged;
                ComponentsFactory.Server.RetryingToConnect -= OnServerRetryingToConnect;
                ComponentsFactory.Configuration.Loaded -= OnConfigurationLoaded;
                AccountVm.CheckForUpdatesClicked -= SettingsVM_CheckForUpdatesClicked;
                AccountVm.SignInClicked -= SettingsVM_SignInClicked;
                AccountVm.ShowActivityLogClicked -= ShowActivityWindow;
                AccountVm.EditProxyClicked -= SettingsVM_EditProxyClicked;
                AccountVm.SystemStartupCheckClicked -= SettingsVM_SystemStartupCheckClicked;
                ComponentsFactory.SyncEngine.SyncStarted -= SyncEngine_SyncStarted;
                ComponentsFactory.SyncEngine.NewVersionExtracted -= OnNewVersionExtracted;
                ComponentsFactory.SyncEngine.DownloadNewVersion -= SyncEngine_DownloadNewVersion;
                ComponentsFactory.SyncEngine.UnknownClientException -= SyncEngineUnknownClientException;
                ComponentsFactory.SyncEngine.Conflict -= SyncEngine_Conflict;
                ComponentsFactory.SyncEngine.DownloadingNewFile -= SyncEngineDownloadingNewFile;
                ComponentsFactory.SyncEngine.DownloadingUpdate -= SyncEngine_DownloadingUpdate;
                ComponentsFactory.SyncEngine.DownloadFailed -= SyncEngine_DownloadFailed;
                ComponentsFactory.SyncEngine.DeleteOnClientCompleted -= SyncEngine_DeleteCompleted;
                // The client-side and server-side delete events share one handler.
                ComponentsFactory.SyncEngine.DeleteOnServerCompleted -= SyncEngine_DeleteCompleted;
                ComponentsFactory.SyncEngine.DownloadCompleted -= SyncEngine_DownloadCompleted;
                ComponentsFactory.SyncEngine.LocalFileUpdated -= SyncEngine_LocalFileUpdated;
                ComponentsFactory.SyncEngine.ServerFileUpdated -= SyncEngine_ServerFileUpdated;
                // Uploaded files are reported through the same handler as updated server files.
                ComponentsFactory.SyncEngine.ServerFileUploaded -= SyncEngine_ServerFileUpdated;
                ComponentsFactory.SyncEngine.Uploading -= OnSyncEngine_Uploading;
                ComponentsFactory.SyncEngine.DisplayMessage -= OnSyncEngineDisplayMessage;
                ComponentsFactory.SyncEngine.SyncStopped -= OnSyncEngineSyncStopped;
                ComponentsFactory.SyncEngine.SyncCompleted -= OnSyncEngineSyncCompleted;
                ComponentsFactory.SyncEngine.FilesAdddedToSend -= SyncEngine_FilesAdddedToSend;
                ComponentsFactory.SyncEngine.AskToInstallNewVersion -= AskForUpdateAsync;
                ComponentsFactory.SyncEngine.NoNewVersionAvailable -= SyncEngine_NoNewVersionAvailable;
                ComponentsFactory.SyncEngine.CheckForNewVersionMessage -= SyncEngine_CheckForNewVersionMessage;
                ComponentsFactory.SyncEngine.RenameCompleted -= SyncEngine_RenameCompleted;
                ComponentsFactory.SyncEngine.MessageQueueClearRequested -= OnSyncEngineMessageQueueClearRequested;
                ComponentsFactory.SyncEngine.MoveFileCompleted -= OnSyncEngineMoveFileCompleted;
                ComponentsFactory.SyncEngine.MoveFolderCompleted -= OnSyncEngineMoveFolderCompleted;
                ComponentsFactory.SyncEngine.CantCheckForUpdateMessage -= SyncEngine_CantCheckForUpdateMessage;
                ComponentsFactory.SyncEngine.RenameFailed -= OnRenameFailed;
                ComponentsFactory.DesktopEditProvider.NotificationRequested -= BridafenEditWebServer_OnNotification;
                ComponentsFactory.DesktopEditProvider.ClientHostRequested -= BridafenEditWebServer_OnClientHostPeek;
                // The secure-container error event reuses the server message handler, so its
                // errors appear in the same message queue.
                ComponentsFactory.SecureContainersManager.Error -= OnServerDisplayMessage;
                ComponentsFactory.SecureContainersManager.CreatingContainer -= DispatcherShowActivityWindow;
                // Both of these events use the two-argument DispatcherShowActivityWindow overload,
                // which ignores the folders.
                ComponentsFactory.SecureContainersManager.MigrationStarted -= DispatcherShowActivityWindow;
                ComponentsFactory.SecureContainersManager.SetSecureContainerSucceed -= SecureContainersManager_SetSecureContainerSucceed;
                ComponentsFactory.SecureContainersManager.SetSecureContainerFailed -= SecureContainersManager_SetSecureContainerFailed;
                ComponentsFactory.SecureContainersManager.MigrationToSecureContainerFailed -= SecureContainersManager_MigrationFailed;
                ComponentsFactory.SecureContainersManager.AskUserToCloseLockedFiles -= SecureContainersManager_AskUserToCloseLockedFiles;
                ComponentsFactory.SecureContainersManager.MigrationToSyncFolderSucceed -= SecureContainersManager_MigrationToSyncFolderSucceed;
            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex);
            }
        }

        #region EditWebServer methods

        /// <summary>
        /// Shows the desktop-edit provider's notification as a tray balloon, using an icon chosen
        /// from its severity.
        /// </summary>
        private void BridafenEditWebServer_OnNotification(string notification, Severity severity)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (ComponentsFactory.Configuration.DesktopNotifyCheck)
                {
                    // Error and Critical both get the error icon, Warning gets the warning icon,
                    // and any other severity falls back to the info icon.
                    switch (severity)
                    {
                        case Severity.Error:
                        case Severity.Critical:
                            AppNotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Error;
                            break;
                        case Severity.Warning:
                            AppNotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                            break;
                        default:
                            AppNotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                            break;
                    }

                    AppNotifyIcon.BalloonTipText = notification;
                    AppNotifyIcon.BalloonTipTitle = string.Format(CommonResource.BridafenEditNotificationAppName,
                       ComponentsFactory.Brandable.BridafenEditProductName);
                    // _balloonTipData is cleared so that no file path from an earlier balloon
                    // stays paired with this one; the write and the show share the lock used by
                    // other code that reads the field.
                    lock (_syncRoot)
                    {
                        _balloonTipData = string.Empty;
                        // Edit notifications stay up for 3000 ms, longer than the 1000 ms used for
                        // file updates.
                        AppNotifyIcon.ShowBalloonTip(3000);
                    }
                }
                // SyncNowEnabled is set outside the notification check, so it becomes true even
                // when desktop notifications are turned off.
                Model.StateModel.Instance.SyncNowEnabled = true;
            });
            // Runs after Invoke has returned and processes pending Windows Forms messages on the
            // raising thread.
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Supplies the account's host name to the desktop-edit provider when that provider asks
        /// for it.
        /// </summary>
        private string BridafenEditWebServer_OnClientHostPeek()
        {
            var clientHost = AccountVm.HostName;
            // A null or empty host name is returned unchanged; only a non-empty one is normalized.
            if (!string.IsNullOrEmpty(clientHost))
                clientHost = clientHost.ToLowerRemoveSpaces();
            return clientHost;
        }
        #endregion

        #region SyncEngine methods
        /// <summary>
        /// The download, server-update and local-update handlers below differ only in the resource
        /// text; each formats it with the path and passes the result to SyncEngine_UpdateCompleted.
        /// </summary>
        private void SyncEngine_DownloadCompleted(string fullpath)
        {
            SyncEngine_UpdateCompleted(fullpath, string.Format(CommonResource.BalloonTipDownloaded, fullpath));
        }

        private void SyncEngine_ServerFileUpdated(string fullpath)
        {
            SyncEngine_UpdateCompleted(fullpath, string.Format(CommonResource.BalloonTipUpdateOnServer, fullpath));
        }

        private void SyncEngine_LocalFileUpdated(string fullpath)
        {
            SyncEngine_UpdateCompleted(fullpath, string.Format(CommonResource.BalloonTipUpdateOnClient, fullpath));
        }

        /// <summary>
        /// Shared balloon logic for completed file transfers; unlike the edit notification, it
        /// stores the file path with the tip.
        /// </summary>
        private void SyncEngine_UpdateCompleted(string fullpath, string message)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (ComponentsFactory.Configuration.DesktopNotifyCheck)
                {
                    AppNotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    AppNotifyIcon.BalloonTipText = message;
                    AppNotifyIcon.BalloonTipTitle = string.Format(CommonResource.KitedriveNotificationBrAppName,
                        ComponentsFactory.Brandable.ProductName);
                    lock (_syncRoot)
                    {
                        // Storing fullpath here, inside the same lock as ShowBalloonTip, keeps the
                        // path matched to the balloon that is currently shown.
                        _balloonTipData = fullpath;
                        AppNotifyIcon.ShowBalloonTip(1000);
                    }
                }
                // As with edit notifications, Sync Now is enabled again whether or not a balloon
                // was shown.
                Model.StateModel.Instance.SyncNowEnabled = true;
            });
            System.Windows.Forms.Application.DoEvents();
        }
        #endregion

        #region SecureContainersManager events

        /// <summary>
        /// A failure to create the secure container is fatal: the user sees the collected errors
        /// and then the application shuts down.
        /// </summary>
        private static void SecureContainersManager_SetSecureContainerFailed(ReadOnlyCollection<Exception> exceptions)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessagesQueue.ShowBlockingMessage(
                    string.Format(CommonResource.CreateSecureContainerFailed, ExceptionsToMessage(exceptions),
                        ComponentsFactory.Brandable.ProductName));
                // Shutdown runs only after the ShowBlockingMessage call has returned, so the
                // message is displayed first.
                Application.Current.Shutdown();
            });
        }

        private void SecureContainersManager_MigrationFailed(ReadOnlyCollection<Exception> exceptions)
        {
            // The lambda runs on the UI thread and first reports the failure, then restores
            // default secure-container settings and falls back to the user's ordinary sync folder.
            Application.Current.Dispatcher.Invoke(async () =>
            {
                // The drive named in the message is read here, before it is reset to the default
                // below, so the message shows the drive that failed.
                var message = string.Format(CommonResource.MigrationFailed,
                    ExceptionsToMessage(exceptions),
                    ComponentsFactory.Brandable.ProductName,
                    ComponentsFactory.Configuration.IndependentFeaturesVM.SecureContainerConfigurationVM.SecureContainerDrive);
                var actionMessageToUser = string.Format(CommonResource.MigrationFailedActions,
                    ComponentsFactory.Brandable.ProductName);
                MessagesQueue.ShowBlockingMessage(message + Environment.NewLine + actionMessageToUser);
                // Change secure container configurations to default in case of failure in migration.
                var secureContainerConfigurationVm = ComponentsFactory.Configuration.IndependentFeaturesVM.SecureContainerConfigurationVM;
                secureContainerConfigurationVm.SecureContainerAllowDownload
                    = false;
                secureContainerConfigurationVm.SecureContainerDrive
                    = DriveInfoExtensions.GetDefaultSecureContainerDrive();
                secureContainerConfigurationVm.SecureContainerPath
                    = SecureContainersConstants.DefaultSecureContainerPath;
                secureContainerConfigurationVm.SecureContainerSize
                    = SecureContainersConstants.DefaultSizeInBytes;

                // Without a signed-in user there is no configuration to recheck, so the call below
                // is skipped.
                var currentUser = ComponentsFactory.Configuration.CurrentUser;
                if (currentUser != null)
                {
                    // With no drive letter passed, the helper rechecks the current user's
                    // configuration and then awaits TheProgram(true).
                    await ChangeSecureContainerDriveLetterAndUpdate();
                }

                // fallback to original sync folder meanwhile
                ComponentsFactory.Configuration.TargetFolders =
                    Application.Current.UsersSyncFolder();
                HideActivityWindow();
                // The pending file list is cleared before StartSyncAfterDelayIfNeeded runs, so the
                // next sync starts from an empty list.
                ComponentsFactory.SyncList.FileToSyncList.Clear();
                ComponentsFactory.SyncStateMachine.StartSyncAfterDelayIfNeeded();
            });
        }

        /// <summary>
        /// Builds one text from the exception messages, one per line and each followed by a
        /// newline; a null collection gives an empty string.
        /// </summary>
        public static string ExceptionsToMessage(ReadOnlyCollection<Exception> exceptions)
        {
            var exceptionsMessage = string.Empty;
            if (exceptions != null)
            {
                foreach (var exception in exceptions)
                {
                    // Any message that contains the class name Win32_EncryptableVolume is replaced
                    // with the MissingWmiObject text. For example, with that error and a second
                    // one reading "Access denied", the result is the formatted MissingWmiObject
                    // line, a newline, "Access denied" and a newline.
                    if (exception.Message.Contains("Win32_EncryptableVolume"))
                    {
                        exceptionsMessage += string.Format(CommonResource.MissingWmiObject, "Win32_EncryptableVolume")
                            + Environment.NewLine;
                    }
                    else
                    {
                        exceptionsMessage += exception.Message + Environment.NewLine;
                    }
                }
            }
            return exceptionsMessage;
        }

        /// <summary>
        /// Lists at most ten locked files for the user, built on the raising thread before anything
        /// is marshalled to the UI.
        /// </summary>
        private static void SecureContainersManager_AskUserToCloseLockedFiles(List<string> lockedFiles)
        {
            var first10Lockedfiles = new System.Text.StringBuilder();
            // Each name is preceded by a newline. With 12 files, the first 10 are listed followed
            // by a line with "..."; with exactly 10 files there is no ellipsis line.
            foreach (var lockedFile in lockedFiles.Take(10))
                first10Lockedfiles.Append(Environment.NewLine + lockedFile);
            if (lockedFiles.Count > 10)
                first10Lockedfiles.Append(Environment.NewLine + "...");
            Application.Current.Dispatcher.Invoke(() =>
            {
                // ShowAlways is used here, not ShowAndAllowSuppress, so this request cannot be
                // suppressed by the user.
                MessagesQueue.Instance.ShowAlways(string.Format(CommonResource.OpenFileToClose, first10Lockedfiles));
            });
        }

        /// <summary>
        /// Handles an event, so it is async void; after the container is set up it switches syncing
        /// to the container drive.
        /// </summary>
        private async void SecureContainersManager_SetSecureContainerSucceed(UserSignIn userSignIn)
        {
            var drive = ComponentsFactory.Configuration.IndependentFeaturesVM.SecureContainerConfigurationVM
                .SecureContainerDrive;
            // If SecureContainerDrive is "E:", TargetFolders becomes "E:\".
            ComponentsFactory.Configuration.TargetFolders = drive + '\\';
            ComponentsFactory.Configuration.CurrentUserEmail =
                userSignIn.Email;

            // Change the drive label before update the jump list.
            drive.ChangeVolumeLabel(ComponentsFactory.Configuration.CurrentUser);
            Application.Current.UpdateJumpList(drive);

            // TheProgram(true) is awaited before the window is hidden and sync is restarted, so
            // both of those happen only after it completes.
            await ComponentsFactory.SyncStateMachine.TheProgram(true);
            HideActivityWindow();
            ComponentsFactory.SyncStateMachine.StartSyncAfterDelayIfNeeded();
        }

        /// <summary>
        /// Mirrors the success path above, but for moving back to the ordinary sync folder; the
        /// activity list is removed before the sync cycle reruns.
        /// </summary>
        private async void SecureContainersManager_MigrationToSyncFolderSucceed()
        {
            ComponentsFactory.Activity.RemoveActivityList();
            await ComponentsFactory.SyncStateMachine.TheProgram(true);
            HideActivityWindow();
            ComponentsFactory.SyncStateMachine.StartSyncAfterDelayIfNeeded();
        }

        /// <summary>
        /// Only hides the activity window, which can be shown again later; it does nothing if no
        /// window has been created.
        /// </summary>
        private void HideActivityWindow()
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_activityWindow != null)
                {
                    _activityWindow.Visibility = Visibility.Hidden;
                }
            });
        }

        /// <summary>
        ///  * Change TargetFolders (ComponentsFactory.Configuration.TargetFolders)
        /// and then update the
        /// CurrentUserConfiguration with the change.
        ///  * Call TheProgram to initiate sync.
        /// </summary>
        /// <param name="driveLetter">
        /// drive letter is set only when we need to update targetFolders drive
        /// letter.
        /// </param>
        private async Task ChangeSecureContainerDriveLetterAndUpdate(string driveLetter = null)
        {
            // For example, "F:" sets TargetFolders to "F:\"; when the argument is null,
            // TargetFolders is left untouched and the user's configuration is rechecked instead.
            if (driveLetter != null)
            {
                ComponentsFactory.Configuration.TargetFolders = driveLetter + '\\';
            }
            else
            {
                ComponentsFactory.Configuration.ReCheckCurrentUserConfiguration(ComponentsFactory.Configuration.CurrentUser);
            }
            await ComponentsFactory.SyncStateMachine.TheProgram(true);
        }
        #endregion

        #region SyncEngine methods

        /// <summary>
        /// The three update-check outcomes below each show their text and re-enable the Check for
        /// Updates button, so that button is usable again after every one of them.
        /// </summary>
        private void SyncEngine_CheckForNewVersionMessage(string message)
        {
            MessagesQueue.Instance.ShowAlways(message);
            AccountVm.CheckForUpdatesButtonEnabled = true;
        }

        private void SyncEngine_NoNewVersionAvailable()
        {
            MessagesQueue.Instance.ShowAlways(CommonResource.NoNewVersionAvailable);
            AccountVm.CheckForUpdatesButtonEnabled = true;
        }

        private void SyncEngine_CantCheckForUpdateMessage()
        {
            MessagesQueue.Instance.ShowAlways(CommonResource.CantCheckForUpdate);
            AccountVm.CheckForUpdatesButtonEnabled = true;
        }

        /// <summary>
        /// Only a Yes answer returns true; No, Cancel or any other result counts as declining the
        /// install.
        /// </summary>
        private async Task<bool> SyncEngineAskToInstallNewVersion()
        {
            var message = string.Format(CommonResource.ClientVersionExtracted,
                ComponentsFactory.SyncEngine.NewClientVersion);
            var result = await MessagesQueue.Instance.ShowAlwaysAndWaitForResult(message);
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// This overload exists to match the two-argument event signature; sourceFolder and
        /// destinationFolder are ignored.
        /// </summary>
        private void DispatcherShowActivityWindow(string sourceFolder, string destinationFolder)
        {
            DispatcherShowActivityWindow();
        }

        private void DispatcherShowActivityWindow()
        {
            if (Application.Current == null)
            {
                return;
            }
            // ShowActivityWindow is run through a blocking Invoke; only Application.Current is
            // checked for null here, not its dispatcher.
            Application.Current.Dispatcher.Invoke(ShowActivityWindow);
        }

        /// <summary>
        /// Does nothing unless StartSyncit.L10NTest is set; otherwise it shows a Yes/No dialog with
        /// ServerFolderOverMax filled from fixed sample arguments.
        /// </summary>
        private static void RunL10NTest()
        {
            if (StartSyncit.L10NTest)
            {
                var message = string.Format(CommonResource.ServerFolderOverMax, "Fubar1\\Fubar2\\Fubar3\\Fubar4",
                    "c:\\Users\\test.user\\Gallerel\\bridafen\\", 666);
                var md = new MessageDialog(message, MessageBoxButton.YesNo);
                md.ShowDialog();
                // Two sample revisions with different sizes and times (one two days old, one
                // current) feed a ConflictDialog, which is shown modally and then closed.
                var revInfoLocal = new RevInfo
                {
                    Creator = new User
                    {
                        Email = "server@company.example"
                    },
                    Size = 777,
                    Path = "server\\1.txt",
                    TimeStamp = DateTime.Now - TimeSpan.FromDays(2)
                };
                var revInfoRemote = new RevInfo
                {
                    Creator = new User
                    {
                        Email = "cache@company.example"
                    },
                    Size = 333,
                    Path = "cache\\1.txt",
                    TimeStamp = DateTime.Now
                };
                var cq = new ConflictQueueItem(revInfoRemote, revInfoLocal, "SomeFolder\\1.txt", 999,
                    DateTime.Now + TimeSpan.FromDays(2));
                var d = new ConflictDialog(cq);
                d.ShowDialog();
                d.Close();
            }
        }
        /// <summary>
        /// Server error text goes only to the log at Error severity; nothing is shown to the user.
        /// </summary>
        private static void OnServerLogError(string message)
        {
            ComponentsFactory.Logger.WriteLine(Severity.Error, message);
        }

        private void SyncEngine_DeleteCompleted(string fullpath)
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
                Application.Current.Dispatcher.Invoke(() =>
                {
                });
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Runs without dispatcher marshalling and only when desktop notifications are on; the path
        /// is converted with GetRevInfoStylePath and added after one space.
        /// </summary>
        private void SyncEngine_DownloadFailed(string fullpath)
        {
            if (ComponentsFactory.Configuration.DesktopNotifyCheck)
                ShowNotification(string.Format(CommonResource.DownloadFailed, ComponentsFactory.Brandable.ProductName) +
                                 " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
        }


        /// <summary>
        /// The notification depends on DesktopNotifyCheck, but the folder rename in FoldersToSync
        /// always happens and runs on the UI thread.
        /// </summary>
        private void SyncEngine_RenameCompleted(string fullpath, string newPath, string folderId)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (ComponentsFactory.Configuration.DesktopNotifyCheck)
                {
                    string message = string.Format(CommonResource.RenamedOnServer, fullpath, newPath);
                    ShowNotification(message);
                }
                ComponentsFactory.FoldersToSync.RenameFolderToSync(fullpath, newPath);
            });
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Does nothing when no user is signed in; otherwise it revokes access on the server before
        /// any UI work.
        /// </summary>
        private async void OnServerInvalidAccess()
        {
            if (ComponentsFactory.Configuration.CurrentUser == null)
                return;
            await ComponentsFactory.Server.RevokeAsync();
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // The login module is shown again only when the password is not remembered.
                if (!ComponentsFactory.Configuration.RememberPassword)
                    await HandleShowLoginModuleClick();
            });
        }

        /// <summary>
        /// The wipe message is passed to the login module before the Application check, so that
        /// step happens even when no Application exists.
        /// </summary>
        private async void OnServerWipeAction(string remoteWipeToken)
        {
            _loginModule.LoginModuleUiVM.ShowWipeMessage(remoteWipeToken);
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            // The async lambda's task is returned by Invoke and awaited, so this handler completes
            // only after HandleShowLoginModuleClick has finished.
            await Application.Current.Dispatcher.Invoke(async () => await HandleShowLoginModuleClick());
        }

        /// <summary>
        /// The exception is logged before the Application check, so it is recorded even when no UI
        /// can show the generic error.
        /// </summary>
        private static void SyncEngineUnknownClientException(Exception exception)
        {
            ComponentsFactory.Logger.LogException(exception);
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessagesQueue.Instance.ShowAlways(CommonResource.InternalError);
            });
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Unlike the file-update balloons, this one is not gated by DesktopNotifyCheck and is
        /// shown whatever that setting is.
        /// </summary>
        private void SyncEngine_DownloadNewVersion()
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var title = string.Format(CommonResource.KitedriveNotificationBrAppName, ComponentsFactory.Brandable.ProductName);
                AppNotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                 var message = string.Format(CommonResource.ClientVersionUpgradeBrAppName, ComponentsFactory.Brandable.ProductName);
                AppNotifyIcon.BalloonTipText = message;
                AppNotifyIcon.BalloonTipTitle = title;
                lock (_syncRoot)
                {
                    // The stored path is cleared because this balloon is not tied to any file.
                    _balloonTipData = string.Empty;
                    AppNotifyIcon.ShowBalloonTip(1000);
                }
            });
            System.Windows.Forms.Application.DoEvents();
        }

        private void SyncEngineNewVersionExtracted(string newVersion)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Builds the path of an executable named after the entry assembly in the temporary
                // folder; for example, temp folder C:\Tmp and assembly App give C:\Tmp\App.exe,
                // which is then started with "-update".
                var path = string.Format("{0}\\{1}.exe", ComponentsFactory.Configuration.ApplicationTemporaryPath,
                    Assembly.GetEntryAssembly().GetName().Name);

                Process.Start(path, "-update");
            });
        }

        /// <summary>
        /// Server messages are routed through the sync-engine display path with oncePerSession left
        /// at false.
        /// </summary>
        private static void OnServerDisplayMessage(string message, bool addToActivityWindow)
        {
            OnSyncEngineDisplayMessage(message, addToActivityWindow);
        }

        private static void OnSyncEngineDisplayMessage(string message, bool addToActivityWindow, bool oncePerSession = false)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The message text is both the key and the body, so identical texts are
                    // de-duplicated: either once for the session, or through
                    // ShowBlockingMessageOnce with a five-minute span.
                    if (oncePerSession)
                        MessagesQueue.Instance.ShowBlockingMessageOncePerSession(message, message);
                    else
                        MessagesQueue.Instance.ShowBlockingMessageOnce(message, message, TimeSpan.FromMinutes(5));
                });
            }
            catch (Exception ex)
            {
                // A failure inside the Invoke is logged and not rethrown, and DoEvents below still
                // runs.
                ComponentsFactory.Logger.LogException(ex, "Exception in OnSyncEngineDisplayMessage.");
            }
            System.Windows.Forms.Application.DoEvents();
        }

        private static void OnRenameFailed(string message)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The message text is also the suppression key, so the user can suppress each
                // distinct rename failure on its own.
                MessagesQueue.Instance.ShowAndAllowSuppress(message, message);
            });
            System.Windows.Forms.Application.DoEvents();
        }

        private static void OnSyncEngineMessageQueueClearRequested()
        {
            // Lets the sync engine reset the message gatekeeper, which holds the once and
            // suppression state that the calls above depend on.
            MessagesQueue.Instance.ClearMessageGatekeeper();
        }

        /// <summary>
        /// Unlike the rename handler, this notification does not check DesktopNotifyCheck and is
        /// shown directly on the raising thread.
        /// </summary>
        private void OnSyncEngineMoveFileCompleted(string fileName, string targetFolderName)
        {
            var message = string.Format(CommonResource.MovingFileOnServerCompleted, fileName, targetFolderName);
            ShowNotification(message);
        }
        #endregion SyncEngine methods
    }
}
