/*
 * Handles the sync folder and the sync start and stop actions. VerifySyncFolder takes a folder
 * from its argument or the configured SyncFolder, creates it if it is missing, and reports the
 * result through StateModel, alerting the user when creation fails. ChangeSyncLocation runs a
 * folder picker, refuses special folders, drive roots and the current location, and passes
 * accepted picks through VerifySyncFolder. ExecuteSyncNow verifies the folder without raising an
 * event, then raises either DefaultSyncFolderSet or SyncNowClicked. ExecuteStopSync asks the sync
 * engine to stop.
 */
using Gallerel.Sync.Common;
using System;
using System.Text;
using System.Windows;
using Syncit.MessagesQueuing;
using Syncit.Model;
using Gallerel.L10N.StringRepository.Resources.Common;
using System.IO;
using System.Windows.Forms;
using Gallerel.Utilities;

// ReSharper disable once CheckNamespace
namespace Syncit
{
    public static class Controller
    {
        /// <summary>
        /// Each backing delegate starts as an empty lambda, so the raise sites below can call it
        /// without a null check even before anyone subscribes.
        /// </summary>
        private static Action _syncFolderVerified = (() => { });
        public static event Action SyncFolderVerified
        {
            add { Helper.InterlockedAdd(ref _syncFolderVerified, value); }
            remove { Helper.InterlockedRemove(ref _syncFolderVerified, value); }
        }

        private static Action _syncNowClicked = (() => { });
        public static event Action SyncNowClicked
        {
            add { Helper.InterlockedAdd(ref _syncNowClicked, value); }
            remove { Helper.InterlockedRemove(ref _syncNowClicked, value); }
        }

        private static Action _defaultSyncFolderSet = (() => { });
        public static event Action DefaultSyncFolderSet
        {
            add { Helper.InterlockedAdd(ref _defaultSyncFolderSet, value); }
            remove { Helper.InterlockedRemove(ref _defaultSyncFolderSet, value); }
        }

        /// <summary>
        /// A null or blank syncFolder means the configured SyncFolder is used. Only a folder that
        /// already exists or was just created clears SyncFolderMessage and may raise
        /// SyncFolderVerified; the two early returns skip both.
        /// </summary>
        public static void VerifySyncFolder(string syncFolder = null, bool raiseEvent = true)
        {
            if (string.IsNullOrWhiteSpace(syncFolder))
            {
                syncFolder = ComponentsFactory.Configuration.SyncFolder;
            }

            if (string.IsNullOrWhiteSpace(syncFolder))
            {
                ComponentsFactory.Logger.WriteLine(Severity.Critical, "Empty SyncFolder");
                // With nothing configured, the UI is pointed at DefaultSyncFolder, which is
                // neither created nor checked here.
                StateModel.Instance.SyncFolder = ComponentsFactory.Configuration.DefaultSyncFolder;
                return;
            }

            // StateModel.SyncFolder is written here only when the folder had to be created; an
            // existing folder leaves it as it was.
            if (!Directory.Exists(syncFolder))
            {
                try
                {
                    Directory.CreateDirectory(syncFolder);
                    StateModel.Instance.SyncFolder = syncFolder;
                }
                catch (Exception exception)
                {
                    // The alert leaves SyncFolderMessage set, and the return skips the verified
                    // event.
                    ComponentsFactory.Logger.LogException(exception,
                        string.Format(
                        "Wasn’t able to create Default folder {0}. Asking user to select another folder.",
                        ComponentsFactory.Configuration.SyncFolder));
                    // Handle folders verification
                    AskUserToSelectSyncFolder();
                    return;
                }
            }

            // Handle folders verification
            StateModel.Instance.SyncFolderMessage = null;
            // ExecuteSyncNow passes false here and raises its own event instead.
            if (raiseEvent)
            {
                _syncFolderVerified();
            }
        }

        /// <summary>
        /// The message stays in StateModel.SyncFolderMessage until a later successful
        /// VerifySyncFolder sets it back to null.
        /// </summary>
        private static void AskUserToSelectSyncFolder()
        {
            string message = string.Format(CommonResource.SyncFolderDoesNotExist,
                    ComponentsFactory.Configuration.SyncFolder, ComponentsFactory.Brandable.ProductName);

            MessagesQueue.Instance.ShowAlways(message);

            ComponentsFactory.Logger.WriteLine(Severity.Error,
                string.Format("Sync Folder {0} does not exist", ComponentsFactory.Configuration.SyncFolder));

            // Handle folders verification
            StateModel.Instance.SyncFolderMessage = message;
        }

        internal static void ChangeSyncLocation()
        {
            // The dialog opens at DefaultSyncFolder when nothing is configured; otherwise it opens
            // at the path Helper.FindNearestParentIfFolderIsMissing returns for the configured
            // folder.
            string path = string.IsNullOrWhiteSpace(ComponentsFactory.Configuration.SyncFolder)
                ? ComponentsFactory.Configuration.DefaultSyncFolder
                : Helper.FindNearestParentIfFolderIsMissing(ComponentsFactory.Configuration.SyncFolder, false);

            FolderBrowserDialog folder = new FolderBrowserDialog
            {
                Description = CommonResource.DialogDescription,
                SelectedPath = path 
            };
            {
                try
                {
                    DialogResult dialogResult = folder.ShowDialog();
                    if (dialogResult == DialogResult.OK)
                    {
                        DirectoryInfo desDirInfo = new DirectoryInfo(folder.SelectedPath);

                        // The branches are tested in order, so the later SyncLocation branch only
                        // sees SyncLocation when it has no subdirectories. When it does have
                        // subdirectories, the pick needs a Yes. Only then is it verified, shown
                        // and saved, and Save().Wait() blocks this thread until saving finishes.
                        if (folder.SelectedPath == ComponentsFactory.Configuration.SyncLocation &&
                            desDirInfo.GetDirectories().Length != 0)
                        {
                            StringBuilder message = new StringBuilder();
                            message.AppendFormat(CommonResource.SelectionConfirm, folder.SelectedPath, ComponentsFactory.Brandable.ProductName);
                            var dialog = new MessageDialog(message.ToString(), MessageBoxButton.YesNo);
                            var res = dialog.ShowDialog();
                            if (res)
                            {
                                VerifySyncFolder(folder.SelectedPath);
                                //Update textBox UI
                                StateModel.Instance.SyncFolder = folder.SelectedPath;
                                ComponentsFactory.Configuration.Save().Wait();
                            }
                        }
                        else if (folder.SelectedPath ==
                                 Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                                 ||
                                 folder.SelectedPath ==
                                 Environment.GetFolderPath(Environment.SpecialFolder.Programs))
                        {
                            MessagesQueue.Instance.ShowAlways(String.Format(CommonResource.SpecialFolderDeny2BrAppName,
                                ComponentsFactory.Brandable.ProductName));
                            return;
                        }
                        else if (folder.SelectedPath == ComponentsFactory.Configuration.SyncLocation)
                        {
                            MessagesQueue.Instance.ShowAlways(CommonResource.ReSyncFolder);
                            return;
                        }
                        else if (folder.SelectedPath.Length == 3)
                        {
                            MessagesQueue.Instance.ShowAlways(String.Format(CommonResource.RootDirDenyBrAppName, ComponentsFactory.Brandable.ProductName, ComponentsFactory.Configuration.SyncLocation));
                            return;
                        }
                        else
                        {
                            // Setting the configuration first makes the texts that
                            // VerifySyncFolder and AskUserToSelectSyncFolder build from
                            // Configuration.SyncFolder name the new folder. Unlike the confirmed
                            // branch, nothing is saved here.
                            ComponentsFactory.Configuration.SyncFolder = folder.SelectedPath;
                            VerifySyncFolder(folder.SelectedPath);
                            //Update textBox UI
                            StateModel.Instance.SyncFolder = folder.SelectedPath;
                        }
                    }


                }
                catch (Exception ex)
                {
                    // Failures from the dialog, the directory listing or verification are only
                    // logged, and the finally block still disposes the dialog.
                    ComponentsFactory.Logger.LogException(ex, "");
                }
                finally
                {
                    folder.Dispose();
                }
            }
        }

        public static void ExecuteSyncNow()
        {
            // Logins that use the secure container skip verification and the LastSyncFolder check
            // and go straight to SyncNowClicked.
            if (!ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer())
            {
                VerifySyncFolder(raiseEvent:false);

               // True when the current sign-in's LastSyncFolder is null or whitespace; in that
               // case the sign-in is updated and DefaultSyncFolderSet is raised in place of
               // SyncNowClicked.
               bool hasValueInLastSyncFolder= string.IsNullOrWhiteSpace(ComponentsFactory.UsersSignIns.GetCurrentUserSignIn().LastSyncFolder);

                if (hasValueInLastSyncFolder)
                {
                    ComponentsFactory.UsersSignIns.UpdateLastSyncFolderInUserSignIn(false, false);
                    _defaultSyncFolderSet();
                    return;
                }
            }
            _syncNowClicked();
        }

        /// <summary>
        /// Because this is async void, callers cannot await the stop or catch its exceptions; the
        /// method only starts SyncEngine.Stop with UserStopped.
        /// </summary>
        public static async void ExecuteStopSync()
        {
            await ComponentsFactory.SyncEngine.Stop(StopSyncReason.UserStopped);
        }
    }
}
