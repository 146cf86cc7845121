/*
 * Builds a timestamped, size-capped text log that a view reads through the Activity property. Its
 * entries come from events raised by the server, the sync engine, the secure-containers manager
 * and the desktop edit provider. Outside design mode, the constructor attaches a handler to each
 * of these events. Each handler formats a localized CommonResource string, often with a path
 * converted by Configuration.GetRevInfoStylePath, and passes it to AppendToActivityControl. That
 * method stamps the local time, trims the oldest text once the cap is passed, appends the entry
 * and raises a change notification. The finalizer detaches the same handlers, and ClearCommand
 * empties the log.
 */
using System;
using System.Windows.Forms;
using Syncit.MVVMCore;
using System.Windows.Input;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Utilities;
using Gallerel.Sync.Common;
using Gallerel.Utilities.PInvoke;
using System.Collections.ObjectModel;

namespace Syncit.ViewModel
{
    /// <summary>
    /// Holds the whole log as one string rather than a list of entries, so the view gets a single
    /// text value and every append replaces that value.
    /// </summary>
    public class ActivityViewModel : BindableBase
    {
        
        /// <summary>
        /// Trim threshold in characters. Once Activity is longer than this, the next append first
        /// drops the oldest 100000 characters plus the rest of the line they cut into. Because the
        /// check runs before appending, the log can exceed this limit by up to one message.
        /// </summary>
        const int MaxActivityLength = 200000;


        /// <summary>
        /// Starts empty rather than null so the first Activity.Length check in
        /// AppendToActivityControl has a string to measure.
        /// </summary>
        string _activity = string.Empty;
        public ActivityViewModel()
        {
            // In the designer the placeholder text is shown and the constructor returns before
            // touching ComponentsFactory. As a result ClearCommand stays null and no handler is
            // attached there.
            if (WpfUtilities.IsInDesignMode)
            {
                Activity = "Started...";
                return;
            }
            // The command's action is ClearLogs, so binding a button to ClearCommand empties the
            // log.
            ClearCommand = new DelegateCommand(ClearLogs);
            // The desktop edit provider is attached separately from the three grouped
            // subscriptions below. The finalizer removes it first, mirroring this order.
            ComponentsFactory.DesktopEditProvider.ActivityLogRequested += OnBridafenEditWebServerActivityLog;
            
            // Each Subscribe method has a matching Unsubscribe method that removes the same
            // handlers. An event added to one of the pair must also be added to the other, or its
            // handler stays attached after finalization.
            SubscribeToServerEvents();
            SubscribeToSyncEngineEvents();
            SubscribeToSecureContainerManagerEvents();
        }
        
        #region Event management

        /// <summary>
        /// Attaches the four server events, the same four that UnsubscribeFromServerEvents removes.
        /// </summary>
        private void SubscribeToServerEvents()
        {
            ComponentsFactory.Server.EmailFilesMessage += OnServerEmailFilesMessage;
            ComponentsFactory.Server.UploadFail += OnServerUploadFail;
            ComponentsFactory.Server.QueueMessage += OnServerQueueMessage;
            ComponentsFactory.Server.DisplayMessage += OnServerDisplayMessage;
        }
        /// <summary>
        /// Uses the same method groups as the subscription, so -= removes exactly the delegates
        /// that were added.
        /// </summary>
        private void UnsubscribeFromServerEvents()
        {
            ComponentsFactory.Server.EmailFilesMessage -= OnServerEmailFilesMessage;
            ComponentsFactory.Server.UploadFail -= OnServerUploadFail;
            ComponentsFactory.Server.QueueMessage -= OnServerQueueMessage;
            ComponentsFactory.Server.DisplayMessage -= OnServerDisplayMessage;
        }
        /// <summary>
        /// Wires every sync engine notification this log shows. Both the in-progress events and
        /// their completed events are attached, so a delete or move appears as two entries.
        /// </summary>
        private void SubscribeToSyncEngineEvents()
        {
            ComponentsFactory.SyncEngine.DownloadingNewFile += OnSyncEngineDownloadingNewFile;
            ComponentsFactory.SyncEngine.DownloadingUpdate += OnSyncEngineDownloadingUpdate;
            ComponentsFactory.SyncEngine.Uploading += OnSyncEngineUploading;
            ComponentsFactory.SyncEngine.DeletingOnClient += OnSyncEngineDeletingOnClient;
            ComponentsFactory.SyncEngine.DeletingOnServer += OnSyncEngineDeletingOnServer;
            ComponentsFactory.SyncEngine.DeleteOnServerCompleted += OnSyncEngineDeleteOnServerCompleted;
            ComponentsFactory.SyncEngine.DeleteOnClientCompleted += OnSyncEngineDeleteOnClientCompleted;
            ComponentsFactory.SyncEngine.DownloadCompleted += OnSyncEngineDownloadCompleted;
            ComponentsFactory.SyncEngine.DownloadFailed += OnSyncEngineDownloadFailed;
            ComponentsFactory.SyncEngine.DownloadCanceled += OnSyncEngineDownloadCanceled;
            ComponentsFactory.SyncEngine.RenameCompleted += OnSyncEngineRenameCompleted;
            ComponentsFactory.SyncEngine.LocalFileUpdated += OnSyncEngineLocalFileUpdated;
            ComponentsFactory.SyncEngine.ServerFileUpdated += OnSyncEngineServerFileUpdated;
            ComponentsFactory.SyncEngine.ServerFileUploaded += OnSyncEngineServerFileUploaded;
            ComponentsFactory.SyncEngine.SyncStarted += OnSyncEngineSyncStarted;
            ComponentsFactory.SyncEngine.SyncStopped += OnSyncEngineSyncStopped;
            ComponentsFactory.SyncEngine.SyncCompleted += OnSyncEngineSyncCompleted;
            ComponentsFactory.SyncEngine.FileTemporarilyUnavailableOnServer += OnSyncEngineFileTemporarilyUnavailableOnServer;
            ComponentsFactory.SyncEngine.NotEnoughFreeSpace += OnSyncEngineNotEnoughFreeSpace;
            ComponentsFactory.SyncEngine.DisplayMessage += OnSyncEngineDisplayMessage;
            ComponentsFactory.SyncEngine.RenameFailed += OnRenameFailed;

            ComponentsFactory.SyncEngine.RenamingServerFolder += OnSyncEngineRenamingServerFolder;
            ComponentsFactory.SyncEngine.RenamingServerFile += OnSyncEngineRenamingServerFile;
            ComponentsFactory.SyncEngine.RenamingClientFolder += OnSyncEngineRenamingClientFolder;
            ComponentsFactory.SyncEngine.RenamingClientFile += OnSyncEngineRenamingClientFile;
            ComponentsFactory.SyncEngine.ItemsEnqueuedForSync += OnSyncEngineItemsEnqueuedForSync;
            ComponentsFactory.SyncEngine.RenamedFolderOnServerWithInvalidCharacters += OnSyncEngineRenamedFolderOnServerWithInvalidCharacters;
            ComponentsFactory.SyncEngine.RenamedFolderOnServerWithInvalidTrailingCharacter += OnSyncEngineRenamedFolderOnServerWithInvalidTrailingCharacter;
            ComponentsFactory.SyncEngine.MovingFile += OnSyncEngineMovingFile;
            ComponentsFactory.SyncEngine.MovingFolder += OnSyncEngineMovingFolder;
            ComponentsFactory.SyncEngine.MoveFileCompleted += OnSyncEngineMoveFileCompleted;
            ComponentsFactory.SyncEngine.MoveFolderCompleted += OnSyncEngineMoveFolderCompleted;
        }
        /// <summary>
        /// Must list the same events and handlers as SubscribeToSyncEngineEvents for the finalizer
        /// to detach everything.
        /// </summary>
        private void UnsubscribeFromSyncEngineEvents()
        {
            ComponentsFactory.SyncEngine.DownloadingNewFile -= OnSyncEngineDownloadingNewFile;
            ComponentsFactory.SyncEngine.DownloadingUpdate -= OnSyncEngineDownloadingUpdate;
            ComponentsFactory.SyncEngine.Uploading -= OnSyncEngineUploading;
            ComponentsFactory.SyncEngine.DeletingOnClient -= OnSyncEngineDeletingOnClient;
            ComponentsFactory.SyncEngine.DeletingOnServer -= OnSyncEngineDeletingOnServer;
            ComponentsFactory.SyncEngine.DeleteOnServerCompleted -= OnSyncEngineDeleteOnServerCompleted;
            ComponentsFactory.SyncEngine.DeleteOnClientCompleted -= OnSyncEngineDeleteOnClientCompleted;
            ComponentsFactory.SyncEngine.DownloadCompleted -= OnSyncEngineDownloadCompleted;
            ComponentsFactory.SyncEngine.DownloadFailed -= OnSyncEngineDownloadFailed;
            ComponentsFactory.SyncEngine.DownloadCanceled -= OnSyncEngineDownloadCanceled;
            ComponentsFactory.SyncEngine.RenameCompleted -= OnSyncEngineRenameCompleted;
            ComponentsFactory.SyncEngine.LocalFileUpdated -= OnSyncEngineLocalFileUpdated;
            ComponentsFactory.SyncEngine.ServerFileUpdated -= OnSyncEngineServerFileUpdated;
            ComponentsFactory.SyncEngine.ServerFileUploaded -= OnSyncEngineServerFileUploaded;
            ComponentsFactory.SyncEngine.SyncStarted -= OnSyncEngineSyncStarted;
            ComponentsFactory.SyncEngine.SyncStopped -= OnSyncEngineSyncStopped;
            ComponentsFactory.SyncEngine.SyncCompleted -= OnSyncEngineSyncCompleted;
            ComponentsFactory.SyncEngine.FileTemporarilyUnavailableOnServer -= OnSyncEngineFileTemporarilyUnavailableOnServer;
            ComponentsFactory.SyncEngine.NotEnoughFreeSpace -= OnSyncEngineNotEnoughFreeSpace;
            ComponentsFactory.SyncEngine.DisplayMessage -= OnSyncEngineDisplayMessage;
            ComponentsFactory.SyncEngine.RenameFailed -= OnRenameFailed;

            ComponentsFactory.SyncEngine.RenamingServerFolder -= OnSyncEngineRenamingServerFolder;
            ComponentsFactory.SyncEngine.RenamingServerFile -= OnSyncEngineRenamingServerFile;
            ComponentsFactory.SyncEngine.RenamingClientFolder -= OnSyncEngineRenamingClientFolder;
            ComponentsFactory.SyncEngine.RenamingClientFile -= OnSyncEngineRenamingClientFile;
            ComponentsFactory.SyncEngine.ItemsEnqueuedForSync -= OnSyncEngineItemsEnqueuedForSync;
            ComponentsFactory.SyncEngine.RenamedFolderOnServerWithInvalidCharacters -= OnSyncEngineRenamedFolderOnServerWithInvalidCharacters;
            ComponentsFactory.SyncEngine.RenamedFolderOnServerWithInvalidTrailingCharacter -= OnSyncEngineRenamedFolderOnServerWithInvalidTrailingCharacter;
            ComponentsFactory.SyncEngine.MovingFile -= OnSyncEngineMovingFile;
            ComponentsFactory.SyncEngine.MovingFolder -= OnSyncEngineMovingFolder;
            ComponentsFactory.SyncEngine.MoveFileCompleted -= OnSyncEngineMoveFileCompleted;
            ComponentsFactory.SyncEngine.MoveFolderCompleted -= OnSyncEngineMoveFolderCompleted;
        }

        /// <summary>
        /// Covers container creation, connection and locking, plus the migration of files into a
        /// container, including its failure event.
        /// </summary>
        private void SubscribeToSecureContainerManagerEvents()
        {
            ComponentsFactory.SecureContainersManager.CreatingAndFormattingVirtualDrive += OnSecureContainersManagerCreatingAndFormattingVirtualDrive;
            ComponentsFactory.SecureContainersManager.EncryptingDrive += OnSecureContainersManagerEncryptingDrive;
            ComponentsFactory.SecureContainersManager.ConnectingToContainer += OnSecureContainersManagerConnectingToContainer;
            ComponentsFactory.SecureContainersManager.ContainerConnected += OnSecureContainersManagerContainerConnected;
            ComponentsFactory.SecureContainersManager.ContainerCreated += OnSecureContainersManagerContainerCreated;
            ComponentsFactory.SecureContainersManager.ContainerLocked += OnSecureContainersManagerContainerLocked;
            ComponentsFactory.SecureContainersManager.LockingContainer += OnSecureContainersManagerLockingContainer;
            ComponentsFactory.SecureContainersManager.CreatingContainer += OnSecureContainersManagerCreatingContainer;

            ComponentsFactory.SecureContainersManager.MigrationStarted += OnSecureContainersManagerMigrationStarted;
            ComponentsFactory.SecureContainersManager.QueryingFilesToMove += OnSecureContainersManagerQueryingFilesToMove;
            ComponentsFactory.SecureContainersManager.CheckingForLockedFiles += OnSecureContainersManagerCheckingForLockedFiles;
            ComponentsFactory.SecureContainersManager.CheckingFilesProgress += OnSecureContainersManagerCheckingFilesProgress;
            ComponentsFactory.SecureContainersManager.CalculatingTotalFilesSizeToMove += OnSecureContainersManagerCalculatingTotalFilesSizeToMove;
            ComponentsFactory.SecureContainersManager.MovingFiles += OnSecureContainersManagerMovingFiles;
            ComponentsFactory.SecureContainersManager.MovingFilesProgress += OnSecureContainersManagerMovingFilesProgress;
            ComponentsFactory.SecureContainersManager.CleaningSourceFolder += OnSecureContainersManagerCleaningSourceFolder;
            ComponentsFactory.SecureContainersManager.MovingRepositoryFile += OnSecureContainersManagerMovingRepositoryFile;
            ComponentsFactory.SecureContainersManager.MigrationCompleted += OnSecureContainersManagerMigrationCompleted;
            ComponentsFactory.SecureContainersManager.CreatingDestinationTree += OnSecureContainersManagerCreatingDestinationTree;
            ComponentsFactory.SecureContainersManager.MigrationToSecureContainerFailed += OnMigrationToSecureContainerFailed;
        }


        /// <summary>
        /// Counterpart of SubscribeToSecureContainerManagerEvents with the same handler list.
        /// </summary>
        private void UnsubscribeFromSecureContainerManagerEvents()
        {
            ComponentsFactory.SecureContainersManager.CreatingAndFormattingVirtualDrive -= OnSecureContainersManagerCreatingAndFormattingVirtualDrive;
            ComponentsFactory.SecureContainersManager.EncryptingDrive -= OnSecureContainersManagerEncryptingDrive;
            ComponentsFactory.SecureContainersManager.ConnectingToContainer -= OnSecureContainersManagerConnectingToContainer;
            ComponentsFactory.SecureContainersManager.ContainerConnected -= OnSecureContainersManagerContainerConnected;
            ComponentsFactory.SecureContainersManager.ContainerCreated -= OnSecureContainersManagerContainerCreated;
            ComponentsFactory.SecureContainersManager.ContainerLocked -= OnSecureContainersManagerContainerLocked;
            ComponentsFactory.SecureContainersManager.LockingContainer -= OnSecureContainersManagerLockingContainer;
            ComponentsFactory.SecureContainersManager.CreatingContainer -= OnSecureContainersManagerCreatingContainer;

            ComponentsFactory.SecureContainersManager.MigrationStarted -= OnSecureContainersManagerMigrationStarted;
            ComponentsFactory.SecureContainersManager.QueryingFilesToMove -= OnSecureContainersManagerQueryingFilesToMove;
            ComponentsFactory.SecureContainersManager.CheckingForLockedFiles -= OnSecureContainersManagerCheckingForLockedFiles;
            ComponentsFactory.SecureContainersManager.CheckingFilesProgress -= OnSecureContainersManagerCheckingFilesProgress;
            ComponentsFactory.SecureContainersManager.CalculatingTotalFilesSizeToMove -= OnSecureContainersManagerCalculatingTotalFilesSizeToMove;
            ComponentsFactory.SecureContainersManager.MovingFiles -= OnSecureContainersManagerMovingFiles;
            ComponentsFactory.SecureContainersManager.MovingFilesProgress -= OnSecureContainersManagerMovingFilesProgress;
            ComponentsFactory.SecureContainersManager.CleaningSourceFolder -= OnSecureContainersManagerCleaningSourceFolder;
            ComponentsFactory.SecureContainersManager.MovingRepositoryFile -= OnSecureContainersManagerMovingRepositoryFile;
            ComponentsFactory.SecureContainersManager.MigrationCompleted -= OnSecureContainersManagerMigrationCompleted;
            ComponentsFactory.SecureContainersManager.CreatingDestinationTree -= OnSecureContainersManagerCreatingDestinationTree;
            ComponentsFactory.SecureContainersManager.MigrationToSecureContainerFailed -= OnMigrationToSecureContainerFailed;
        }
        #endregion

        #region Event Handlers

        void OnServerEmailFilesMessage(string message)
        {
            // The server text is appended as is, with no resource wrapping and no flag check.
            AppendToActivityControl(message);
        }

        void OnServerUploadFail(string filePath, string message)
        {
            // The resource receives the file path, the failure message and the product name as
            // format arguments 0, 1 and 2.
            AppendToActivityControl(string.Format(CommonResource.FileUploadFailed, filePath, message, ComponentsFactory.Brandable.ProductName));
        }

        /// <summary>
        /// The message is appended only when the flag is set and it has visible text.
        /// </summary>
        void OnServerQueueMessage(string code, string message, bool addToActivityWindow)
        {
            if (addToActivityWindow && !string.IsNullOrWhiteSpace(message))
            {
                AppendToActivityControl(message);
            }
        }

        void OnRenameFailed(string message)
        {
            AppendToActivityControl(message);
        }

        /// <summary>
        /// Routes server display messages through the sync engine handler, so both sources follow
        /// the same addToActivityWindow rule. oncePerSession keeps its default of false.
        /// </summary>
        private void OnServerDisplayMessage(string message, bool addToActivityWindow)
        {
            OnSyncEngineDisplayMessage(message, addToActivityWindow);
        }

        private void OnSyncEngineDownloadingNewFile(string fullpath)
        {
            // The activity entry shows the path converted by GetRevInfoStylePath, while the debug
            // log line records the raw full path.
            AppendToActivityControl(CommonResource.Downloading + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: Downloading " + fullpath);
        }

        private void OnSyncEngineDownloadingUpdate(string fullpath)
        {
            // Uses the same pattern as the download handler: a resource verb plus the converted
            // path in the log view, and the raw path in the debug log.
            AppendToActivityControl(CommonResource.Updating + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: Updating " + fullpath);
        }

        private void OnSyncEngineUploading(string fullpath)
        {
            // Only the moment an upload begins is logged here; completion arrives through
            // OnSyncEngineServerFileUploaded.
            AppendToActivityControl(CommonResource.Uploading + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: Uploading " + fullpath);
        }

        private void OnSyncEngineDeletingOnClient(string fullpath)
        {
            // Announces a local deletion before it happens; OnSyncEngineDeleteOnClientCompleted
            // adds the matching completion entry.
            AppendToActivityControl(CommonResource.DeletingOnClient + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: DeletingOnClient " + fullpath);
        }

        private void OnSyncEngineDeletingOnServer(string fullpath)
        {
            // Announces a server deletion before it happens; OnSyncEngineDeleteOnServerCompleted
            // adds the matching completion entry.
            AppendToActivityControl(CommonResource.DeletingOnServer + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: DeletingOnServer " + fullpath);
        }

        private void OnSyncEngineDeleteOnServerCompleted(string fullpath)
        {
            // Completion entry for a server-side delete, written to both the activity text and the
            // debug log.
            AppendToActivityControl(CommonResource.DeletedOnServer + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: DeletedOnServer " + fullpath);
        }

        private void OnSyncEngineDeleteOnClientCompleted(string fullpath)
        {
            // Completion entry for a local delete, written to both the activity text and the debug
            // log.
            AppendToActivityControl(CommonResource.DeletedOnClient + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: DeletedOnClient " + fullpath);
        }

        private void OnSyncEngineDownloadCompleted(string fullpath)
        {
            // Completion entry for a download, paired with the Downloading entry that
            // OnSyncEngineDownloadingNewFile writes.
            AppendToActivityControl(CommonResource.Downloaded + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: Downloaded " + fullpath);
        }

        private void OnSyncEngineDownloadFailed(string fullpath)
        {
            // The product name is formatted into the resource, and the path is appended after it
            // without GetRevInfoStylePath conversion. Nothing is written to the debug logger here.
            AppendToActivityControl(string.Format(CommonResource.DownloadFailed, ComponentsFactory.Brandable.ProductName) + " " + fullpath);
        }

        private void OnSyncEngineDownloadCanceled(string fullPath)
        {
            // The raw path is the resource's only format argument.
            AppendToActivityControl(string.Format(CommonResource.DownloadCanceled, fullPath));
        }

        private void OnSyncEngineRenameCompleted(string fullpath, string newName, string folderId)
        {
            // The activity text shows only the converted new name, while the debug line keeps both
            // the old full path and the new name. folderId is not used in either message.
            AppendToActivityControl(CommonResource.Renamed + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(newName));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: Renamed " + fullpath + " to " + newName);
        }

        private void OnSyncEngineLocalFileUpdated(string fullpath)
        {
            // Unlike the verb-prefixed handlers, the converted path is placed into the resource's
            // format placeholder, so the resource decides where it appears.
            AppendToActivityControl(string.Format(CommonResource.ClientFileUpdated, ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath)));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: Client file updated " + fullpath);
        }

        private void OnSyncEngineServerFileUpdated(string fullpath)
        {
            // Same placeholder pattern as the client-file handler, applied to a server-side
            // update.
            AppendToActivityControl(string.Format(CommonResource.ServerFileUpdated, ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath)));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: Server file updated " + fullpath);
        }

        private void OnSyncEngineServerFileUploaded(string fullpath)
        {
            // Completion entry for an upload, with the converted path placed into the resource's
            // placeholder.
            AppendToActivityControl(string.Format(CommonResource.ServerFileUploaded, ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath)));
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: Server file uploaded " + fullpath);
        }

        void OnSyncEngineSyncStarted()
        {
            // With no arguments, string.Format returns the resource text with doubled braces
            // unescaped. A single-brace placeholder in the resource would throw FormatException
            // instead.
            AppendToActivityControl(string.Format(CommonResource.SyncStarted));
        }

        void OnSyncEngineSyncStopped(StopSyncReason reason)
        {
            // Every stop produces the same entry.
            AppendToActivityControl(string.Format(CommonResource.SyncStopped));
        }

        void OnSyncEngineSyncCompleted()
        {
           // Marks the end of a sync pass, in contrast to a stop.
           AppendToActivityControl(string.Format(CommonResource.SyncCompleted));
        }

        /// <summary>
        /// The checks run in priority order: quarantine, then waiting for an MD5, then not allowed.
        /// For example, a quarantined item that is also not allowed yields only the quarantine
        /// entry. An allowed item with neither flag set adds nothing.
        /// </summary>
        void OnSyncEngineFileTemporarilyUnavailableOnServer(RevInfo revInfo)
        {
            if (revInfo.Quarantined)
            {
                AppendToActivityControl(string.Format(CommonResource.FileWasQuarantined, revInfo.Path));
            }
            else if (revInfo.AwaitingForMd5FromServer)
            {
                AppendToActivityControl(string.Format(CommonResource.AwaitingForMd5FromServerFile, revInfo.Path));
            }
            else if (!revInfo.IsAllowed)
            {
                // "scanning" is matched ignoring case, but "locked" is compared ordinally and
                // case-sensitively. A state of "Locked" therefore falls through to the generic
                // message, which shows the state text itself.
                if (revInfo.TemporarilyUnavailableState.Equals("scanning", StringComparison.InvariantCultureIgnoreCase))
                {
                    AppendToActivityControl(string.Format(CommonResource.FileScanningOnServer, revInfo.Path));
                }
                else if (string.Equals(revInfo.TemporarilyUnavailableState, "locked"))
                {
                    AppendToActivityControl(string.Format(CommonResource.DLPLockedFileMessage, revInfo.Path));
                }
                else
                {
                    AppendToActivityControl(string.Format(CommonResource.ServerFileTemporarilyUnavailable, revInfo.Path, revInfo.TemporarilyUnavailableState));
                }
            }
        }

        void OnSyncEngineNotEnoughFreeSpace(string filePath)
        {
            // An empty path means a drive-level shortage, reported from IoUtils.LowFreeSpaceDrive
            // and LowFreeSpaceAvailable. The "{0:n0}" format adds group separators and no
            // decimals, so 1536 becomes "1,536 MB" under an en-US culture. A null path is not
            // equal to "" and takes the per-file branch.
            if (filePath == "")
            {
                AppendToActivityControl(string.Format(CommonResource.NotEnoughFreeSpaceToSync, IoUtils.LowFreeSpaceDrive, string.Format("{0:n0} MB", IoUtils.LowFreeSpaceAvailable)));
            }
            else
            {
                AppendToActivityControl(CommonResource.NotEnoughFreeSpace + " " + filePath);
            }
        }

        private void OnSyncEngineRenamingServerFolder(string oldPath, string newPath, string folderId)
        {
            // Only the two paths reach the message; folderId is not included.
            AppendToActivityControl(string.Format(CommonResource.RenamingFolderOnServer, oldPath, newPath));
        }

        private void OnSyncEngineRenamingServerFile(string oldPath, string newPath, string fileId)
        {
            // Only the two paths reach the message; fileId is not included.
            AppendToActivityControl(string.Format(CommonResource.RenamingFileOnServer, oldPath, newPath));
        }

        private void OnSyncEngineRenamingClientFolder(string oldPath, string newPath)
        {
            // Client-side renames carry no id, just the old and new paths as format arguments 0
            // and 1.
            AppendToActivityControl(string.Format(CommonResource.RenamingClientFolder, oldPath, newPath));
        }

        private void OnSyncEngineRenamingClientFile(string oldPath, string newPath)
        {
            // Same two-path format as the client folder rename, using the file resource.
            AppendToActivityControl(string.Format(CommonResource.RenamingClientFile, oldPath, newPath));
        }

        private void OnSyncEngineItemsEnqueuedForSync(uint itemsCount)
        {
            // The unsigned count is formatted into the resource as a number.
            AppendToActivityControl(string.Format(CommonResource.ItemsEnqueuedForSync, itemsCount));
        }

        void OnSyncEngineRenamedFolderOnServerWithInvalidTrailingCharacter(string name, string oldName, char invalidChar)
        {
            // The new name, the old name and the single rejected character are format arguments 0,
            // 1 and 2.
            AppendToActivityControl(string.Format(CommonResource.RenamedFolderOnServerWithInvalidTrailingCharacter, name, oldName, invalidChar));
        }

        void OnSyncEngineRenamedFolderOnServerWithInvalidCharacters(string name, string oldName, char[] invalidChars)
        {
            // The rejected characters are joined by the ToCommaSeparatedString extension before
            // formatting, so the resource receives one string instead of an array.
            AppendToActivityControl(string.Format(CommonResource.RenamedFolderOnServerWithInvalidCharacters, name, oldName, invalidChars.ToCommaSeparatedString(true)));
        }


        void OnSyncEngineMovingFile(string fileName, string targetFolderName)
        {
            // Announces a server-side file move with the file name and target folder name as
            // arguments 0 and 1.
            AppendToActivityControl(string.Format(CommonResource.MovingFileOnServer, fileName, targetFolderName));
        }

        void OnSyncEngineMovingFolder(string folderName, string targetFolderName)
        {
            // Announces a server-side folder move with the folder name and target folder name as
            // arguments 0 and 1.
            AppendToActivityControl(string.Format(CommonResource.MovingFolderOnServer, folderName, targetFolderName));
        }

        void OnSyncEngineMoveFileCompleted(string fileName, string targetFolderName)
        {
            // Completion entry for a file move, using the same argument order as the start entry.
            AppendToActivityControl(string.Format(CommonResource.MovingFileOnServerCompleted, fileName, targetFolderName));
        }

        void OnSyncEngineMoveFolderCompleted(string folderName, string targetFolderName, string oldFolderId)
        {
            // Completion entry for a folder move. oldFolderId is not included in the message.
            AppendToActivityControl(string.Format(CommonResource.MovingFolderOnServerCompleted, folderName, targetFolderName));
        }

        /// <summary>
        /// Only the flag decides here. Unlike OnServerQueueMessage, blank or whitespace-only
        /// messages are still appended when the flag is set.
        /// </summary>
        void OnSyncEngineDisplayMessage(string message, bool addToActivityWindow, bool oncePerSession = false)
        {
            if (addToActivityWindow)
            {
                AppendToActivityControl(message);
            }
        }

        void OnSecureContainersManagerCreatingDestinationTree()
        {
            // The step messages without parameters append the resource text directly, without
            // string.Format.
            AppendToActivityControl(CommonResource.CreatingDestinationTree);
        }

        void OnSecureContainersManagerMigrationStarted(string sourceFolder, string destinationFolder)
        {
            // The migration's source and destination folders are format arguments 0 and 1.
            AppendToActivityControl(string.Format(CommonResource.MigrationStarted, sourceFolder, destinationFolder));
        }

        void OnSecureContainersManagerEncryptingDrive()
        {
            // A fixed step message in the container setup sequence.
            AppendToActivityControl(CommonResource.EncryptingDrive);
        }

        void OnSecureContainersManagerCreatingAndFormattingVirtualDrive()
        {
            // A fixed step message in the container setup sequence.
            AppendToActivityControl(CommonResource.CreatingAndFormattingVirtualDrive);
        }

        void OnSecureContainersManagerMovingRepositoryFile()
        {
            // A fixed step message in the migration sequence.
            AppendToActivityControl(CommonResource.MovingRepositoryFile);
        }

        void OnSecureContainersManagerCheckingFilesProgress(int count, long total)
        {
            // Each progress report adds a new line rather than updating the previous one, so
            // frequent reports grow the log toward the trim threshold.
            AppendToActivityControl(string.Format(CommonResource.CheckingFilesProgress, count, total));
        }

        void OnSecureContainersManagerCheckingForLockedFiles()
        {
            // A fixed step message in the migration sequence.
            AppendToActivityControl(CommonResource.CheckingForLockedFiles);
        }

        void OnSecureContainersManagerCleaningSourceFolder()
        {
            // A fixed step message in the migration sequence.
            AppendToActivityControl(CommonResource.CleaningSourceFolder);
        }

        void OnSecureContainersManagerQueryingFilesToMove()
        {
            // A fixed step message in the migration sequence.
            AppendToActivityControl(CommonResource.QueryingFilesToMove);
        }

        void OnSecureContainersManagerMovingFilesProgress(int count, long movedSize)
        {
            // The moved byte count is converted by ToMemorySizeString before formatting, so the
            // entry shows a size string rather than a raw number.
            AppendToActivityControl(string.Format(CommonResource.MovingFilesProgress, count, movedSize.ToMemorySizeString()));
        }

        void OnSecureContainersManagerMovingFiles(int count, long sizeOfAllFiles)
        {
            // The file count is shown as a number, and the total size is converted by
            // ToMemorySizeString like the progress entry.
            AppendToActivityControl(string.Format(CommonResource.MovingFiles, count, sizeOfAllFiles.ToMemorySizeString()));
        }

        void OnSecureContainersManagerMigrationCompleted()
        {
            // Migration completion uses the MoveCompleted resource.
            AppendToActivityControl(CommonResource.MoveCompleted);
        }

        void OnSecureContainersManagerCalculatingTotalFilesSizeToMove()
        {
            // A fixed step message in the migration sequence.
            AppendToActivityControl(CommonResource.CalculatingTotalFilesSizeToMove);
        }

        void OnSecureContainersManagerLockingContainer()
        {
            // A fixed step message for locking a container.
            AppendToActivityControl(CommonResource.LockingContainer);
        }

        void OnSecureContainersManagerCreatingContainer()
        {
            // A fixed step message for creating a container.
            AppendToActivityControl(CommonResource.CreatingContainer);
        }

        void OnSecureContainersManagerContainerLocked()
        {
            // A fixed completion message for locking a container.
            AppendToActivityControl(CommonResource.ContainerLocked);
        }

        void OnSecureContainersManagerContainerCreated(string driveLetter)
        {
            // The drive letter given by the manager is the only format argument.
            AppendToActivityControl(string.Format(CommonResource.ContainerCreated, driveLetter));
        }

        void OnSecureContainersManagerContainerConnected(string driveLetter)
        {
            // The drive letter given by the manager is the only format argument.
            AppendToActivityControl(string.Format(CommonResource.ContainerConnected, driveLetter));
        }

        void OnSecureContainersManagerConnectingToContainer()
        {
            // A fixed step message for connecting to a container.
            AppendToActivityControl(CommonResource.ConnectingToContainer);
        }

        /// <summary>
        /// All exceptions from a failed migration are merged into one entry using
        /// BridafenViewModel.ExceptionsToMessage.
        /// </summary>
        void OnMigrationToSecureContainerFailed(ReadOnlyCollection<Exception> exceptions)
        {
            AppendToActivityControl(BridafenViewModel.ExceptionsToMessage(exceptions));
        }
        #endregion

        /// <summary>
        /// Protected rather than private, so derived types can call it or refer to it. The text
        /// goes to the activity log as is and also to the debug logger with an "Activity Log: "
        /// prefix.
        /// </summary>
        protected void OnBridafenEditWebServerActivityLog(string activity)
        {
            AppendToActivityControl(activity);
            ComponentsFactory.Logger.WriteLine(Severity.Debug, "Activity Log: " + activity);
        }

        /// <summary>
        /// Detaches every handler when this object is finalized. The design-mode check mirrors the
        /// constructor, where nothing was attached.
        /// </summary>
        ~ActivityViewModel()
        {
            try
            {
                if (WpfUtilities.IsInDesignMode)
                {
                    return;
                }
                // The same handler is removed from the desktop edit provider before the three
                // grouped unsubscriptions, mirroring the constructor's order.
                ComponentsFactory.DesktopEditProvider.ActivityLogRequested -= OnBridafenEditWebServerActivityLog;
                UnsubscribeFromServerEvents();
                UnsubscribeFromSyncEngineEvents();
                UnsubscribeFromSecureContainerManagerEvents();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Public, so code outside the event handlers can also add entries. Every entry passes
        /// through here and gets the same timestamp and trimming.
        /// </summary>
        public void AppendToActivityControl(string message)
        {
            Kernel32.SYSTEMTIME systemTime;
            // The Win32 local time is turned into a DateTime to whole seconds; the milliseconds
            // field is not copied.
            Kernel32.GetLocalTime(out systemTime);
            DateTime currentTime = new DateTime(systemTime.Year, systemTime.Month, systemTime.Day, systemTime.Hour, systemTime.Minute, systemTime.Second);
            // Concatenating the DateTime uses its ToString, so the stamp follows the current
            // culture's general date and time pattern. Each entry ends with Environment.NewLine,
            // which the trimming below relies on to find line boundaries.
            message = currentTime + " " + message + Environment.NewLine;
            // Trimming happens before the new message is added. For example, at length 200001,
            // Substring(100000) keeps the last 100001 characters. The text up to and including the
            // next newline is then dropped, so the log starts at a full entry. If no newline
            // follows, IndexOf returns -1, and only the first Environment.NewLine.Length - 1
            // characters are removed.
            if (Activity.Length > MaxActivityLength)
            {
                string newActivity = Activity.Substring(100000);
                var newActivityStartIndex = newActivity.IndexOf(Environment.NewLine, StringComparison.Ordinal);
                newActivity = newActivity.Substring(newActivityStartIndex + Environment.NewLine.Length);
                Activity = newActivity;
            }
            // The += goes through the Activity setter, which raises the change notification once
            // per append.
            Activity += message;
            // Application.DoEvents processes pending Windows Forms messages before returning, so
            // the view can repaint during long work on this thread. Other event handlers may also
            // run during this call.
            Application.DoEvents();
        }

        /// <summary>
        /// The bound text of the whole log. The public setter lets outside code replace or clear it
        /// directly.
        /// </summary>
        public string Activity
        {
            get
            {
                return _activity;
            }
            set
            {
                // String inequality compares by value, so assigning identical text raises no
                // PropertyChanged event.
                if (_activity != value)
                {
                    _activity = value;
                    RaisePropertyChanged("Activity");
                }
            }
        }

        /// <summary>
        /// Set by the constructor outside design mode and null in the designer. The public setter
        /// allows another command to be swapped in.
        /// </summary>
        public ICommand ClearCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Goes through the Activity setter, so the view is notified. The next append starts a new
        /// log from empty.
        /// </summary>
        public void ClearLogs()
        {
            Activity = string.Empty;
        }
    }
}
