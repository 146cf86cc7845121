/*
 * Keeps a footer's status text, busy spinner and file-progress bar as bindable properties and
 * updates them from events raised by the secure-container manager, the sync engine and the server.
 * Outside the designer the constructor subscribes the handlers below. Each handler turns one event
 * into a localized message, either joined to a path or formatted with the event's arguments, and
 * passes it to SetStatus. The spinner is shown for work in progress and hidden for results. Every
 * handler call to SetStatus collapses the progress bar, which also resets its value to zero, so
 * the bar reappears only on the next positive progress event.
 */
using System;
using System.Windows;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common;
using Gallerel.Utilities;

namespace Syncit.ViewModel
{
    public class FooterViewModel : MVVMCore.BindableBase
    {
        /// <summary>
        /// Value shown by the progress bar; the FileOperationProgressVisibility setter forces it
        /// back to 0 whenever the bar is collapsed.
        /// </summary>
        private int _fileOperationProgress;
        /// <summary>
        /// Starts at the enum default, Visible, until the constructor assigns it, so the
        /// constructor's assignment counts as a change and raises a notification.
        /// </summary>
        private Visibility _fileOperationProgressVisibility;
        /// <summary>
        /// Initialised to empty so the bound text is not null before the first event arrives.
        /// </summary>
        private string _status = string.Empty;
        /// <summary>
        /// Already Hidden, so the constructor's non-design assignment of Hidden raises no
        /// notification.
        /// </summary>
        private Visibility _mSpinnerVisibility = Visibility.Hidden;

        public FooterViewModel()
        {
            // In the designer only sample values are set and no component events are subscribed;
            // the Status getter also returns its own fixed sample there.
            if( WpfUtilities.IsInDesignMode )
            {
                Status = @"Uploading...";
                SpinnerVisibility = Visibility.Visible;
                FileOperationProgressVisibility = Visibility.Visible;
            }
            else
            {
                SpinnerVisibility = Visibility.Hidden;
                // Goes through the setter that also resets FileOperationProgress to 0.
                FileOperationProgressVisibility = Visibility.Collapsed;

                // Subscriptions are made per instance, so each new FooterViewModel attaches its
                // own set of handlers to the shared components.
                SubscribeToSecureContainerEvents();
                SubscribeToSyncEngineEvents();
                SubscribeToServerEvents();
            }
        }

        /// <summary>
        /// Hides only the spinner; the status text, the progress bar and its value are left as they
        /// are.
        /// </summary>
        public void HideAllProgress()
        {
            SpinnerVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Sets text, spinner and bar visibility together. Because the last parameter defaults to
        /// Collapsed, callers that omit it also zero the progress value. Each property raises a
        /// change notification only if its value actually differs.
        /// </summary>
        public void SetStatus( string status, Visibility spinnerVisibility, Visibility fileOperationProgressVisibility = Visibility.Collapsed )
        {
            Status = status;
            SpinnerVisibility = spinnerVisibility;
            FileOperationProgressVisibility = fileOperationProgressVisibility;
        }

        private void SubscribeToSecureContainerEvents()
        {
            ComponentsFactory.SecureContainersManager.CreatingAndFormattingVirtualDrive += OnCreatingAndFormattingVirtualDrive;
            ComponentsFactory.SecureContainersManager.EncryptingDrive += OnEncryptingDrive;
            ComponentsFactory.SecureContainersManager.ConnectingToContainer += OnConnectingToContainer;
            ComponentsFactory.SecureContainersManager.ContainerConnected += OnContainerConnected;
            ComponentsFactory.SecureContainersManager.ContainerCreated += OnContainerCreated;
            ComponentsFactory.SecureContainersManager.LockingContainer += OnLockingContainer;
            ComponentsFactory.SecureContainersManager.ContainerLocked += OnContainerLocked;
            ComponentsFactory.SecureContainersManager.CreatingContainer += OnCreatingContainer;
            ComponentsFactory.SecureContainersManager.MigrationCompleted += OnSecureContainersManagerMigrationCompleted;
        }

        private void SubscribeToSyncEngineEvents()
        {
            ComponentsFactory.SyncEngine.Conflict += OnConflict;
            ComponentsFactory.SyncEngine.DownloadingNewFile += OnDownloadingNewFile;
            ComponentsFactory.SyncEngine.DownloadCompleted += OnDownloadCompleted;
            ComponentsFactory.SyncEngine.DownloadFailed += OnDownloadFailed;
            ComponentsFactory.SyncEngine.DownloadCanceled += OnDownloadCanceled;
            ComponentsFactory.SyncEngine.DownloadingUpdate += OnDownloadingUpdate;
            ComponentsFactory.SyncEngine.NotEnoughFreeSpace += OnNotEnoughFreeSpace;
            ComponentsFactory.SyncEngine.Uploading += OnUploading;
            ComponentsFactory.SyncEngine.DeletingOnClient += OnDeletingOnClient;
            ComponentsFactory.SyncEngine.DeletingOnServer += OnDeletingOnServer;
            ComponentsFactory.SyncEngine.DeleteOnClientCompleted += OnDeleteOnClientCompleted;
            ComponentsFactory.SyncEngine.DeleteOnServerCompleted += OnDeleteOnServerCompleted;
            ComponentsFactory.SyncEngine.RenameCompleted += OnRenameCompleted;
            ComponentsFactory.SyncEngine.LocalFileUpdated += OnLocalFileUpdated;
            ComponentsFactory.SyncEngine.ServerFileUpdated += OnServerFileUpdated;
            ComponentsFactory.SyncEngine.SyncCompleted += OnSyncCompleted;
            ComponentsFactory.SyncEngine.SyncStopped += OnSyncStopped;
            ComponentsFactory.SyncEngine.Progress += OnFileProgress;
            ComponentsFactory.SyncEngine.ItemsEnqueuedForSync += OnItemsEnqueuedForSync;
            ComponentsFactory.SyncEngine.MoveFileCompleted += OnMoveFileCompleted;
            ComponentsFactory.SyncEngine.MoveFolderCompleted += OnMoveFolderCompleted;
        }

        private void SubscribeToServerEvents()
        {
            ComponentsFactory.Server.UploadFail += OnUploadFail;
            ComponentsFactory.Server.UploadProgress += OnFileProgress;
            ComponentsFactory.Server.RetryingToConnect += ServerOnRetryingToConnect;
        }

        /// <summary>
        /// Messages with the spinner visible mark operations still running; the matching Completed
        /// handlers reuse the same path with the spinner hidden. For example, the DeletingOnServer
        /// prefix, a space and "C:\a.txt" form the text.
        /// </summary>
        private void OnDeletingOnServer( string fullpath )
        {
            SetStatus( CommonResource.DeletingOnServer + " " + fullpath, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnDeletingOnClient( string fullpath )
        {
            SetStatus( CommonResource.DeletingOnClient + " " + fullpath, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnDeleteOnServerCompleted( string fullpath )
        {
            SetStatus( CommonResource.DeletedOnServer + " " + fullpath, Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnDeleteOnClientCompleted( string fullpath )
        {
            SetStatus( CommonResource.DeletedOnClient + " " + fullpath, Visibility.Hidden, Visibility.Collapsed );
        }

        /// <summary>
        /// These resources carry their own placeholder for the path and go through String.Format,
        /// unlike the prefix-plus-space messages above.
        /// </summary>
        private void OnServerFileUpdated( string fullpath )
        {
            SetStatus( String.Format( CommonResource.ServerFileUpdated, fullpath ), Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnLocalFileUpdated( string fullpath )
        {
            SetStatus( String.Format( CommonResource.ClientFileUpdated, fullpath ), Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnDownloadFailed( string fullpath )
        {
            // The product name fills the resource's placeholder, and the path is then appended
            // after a space.
            SetStatus( String.Format( CommonResource.DownloadFailed, ComponentsFactory.Brandable.ProductName ) + " " + fullpath, Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnDownloadCanceled( string fullPath )
        {
            SetStatus( String.Format( CommonResource.DownloadCanceled, fullPath ), Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnDownloadCompleted( string fullpath )
        {
            SetStatus( CommonResource.Downloaded + " " + fullpath, Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnRenameCompleted( string fullpath, string newName, string folderId )
        {
            SetStatus( CommonResource.Renamed + " " + fullpath, Visibility.Hidden, Visibility.Collapsed );
        }

        /// <summary>
        /// Returns the footer to the idle Connected text with the spinner hidden and the progress
        /// bar collapsed and zeroed.
        /// </summary>
        private void OnSyncCompleted()
        {
            SpinnerVisibility = Visibility.Hidden;

            SetStatus( CommonResource.Connected, Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnSyncStopped( StopSyncReason reason )
        {
            // A stop caused by Upgrade leaves the footer exactly as it was; any other reason is
            // treated like a completed sync.
            if( reason != StopSyncReason.Upgrade )
            {
                OnSyncCompleted();
            }
        }

        private void OnUploading( string fullpath )
        {
            SetStatus( CommonResource.Uploading + " " + fullpath, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnDownloadingUpdate( string fullpath )
        {
            SetStatus( CommonResource.Updating + " " + fullpath, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnDownloadingNewFile( string fullpath )
        {
            SetStatus( CommonResource.Downloading + " " + fullpath, Visibility.Visible, Visibility.Collapsed );
        }

        /// <summary>
        /// Only the spinner stops; the last status text stays on screen.
        /// </summary>
        private void OnConflict( ConflictQueueItem conflict )
        {
            SpinnerVisibility = Visibility.Hidden;
        }

        private void OnNotEnoughFreeSpace( string filePath )
        {
            SetStatus( CommonResource.NotEnoughFreeSpace + " " + filePath, Visibility.Hidden, Visibility.Collapsed );
        }

        /// <summary>
        /// Shared by the sync engine's Progress and the server's UploadProgress events. Visibility
        /// is set before the value. For 40 the bar becomes Visible and shows 40. For 0 it
        /// collapses, the setter zeroes the value, and 0 is then stored again without a further
        /// notification.
        /// </summary>
        private void OnFileProgress( int progress )
        {
            FileOperationProgressVisibility = progress > 0 ? Visibility.Visible : Visibility.Collapsed;
            FileOperationProgress = progress;
        }

        /// <summary>
        /// The unsigned count fills the resource's placeholder. The spinner stays on because the
        /// queued items have not yet been processed.
        /// </summary>
        private void OnItemsEnqueuedForSync( uint itemsCount )
        {
            SetStatus( String.Format( CommonResource.ItemsEnqueuedForSync, itemsCount ), Visibility.Visible, Visibility.Collapsed );
        }

        private void OnMoveFileCompleted( string fileName, string targetFolderName )
        {
            SetStatus( String.Format( CommonResource.MovingFileOnServerCompleted, fileName, targetFolderName ), Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnMoveFolderCompleted( string folderName, string targetFolderName, string oldFolderId )
        {
            SetStatus( String.Format( CommonResource.MovingFolderOnServerCompleted, folderName, targetFolderName ), Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnUploadFail( string filePath, string message )
        {
            // The path and the product name fill the resource's two placeholders.
            SetStatus( String.Format( CommonResource.FileUploadFailedShort, filePath, ComponentsFactory.Brandable.ProductName ), Visibility.Hidden, Visibility.Collapsed );
        }

        private void ServerOnRetryingToConnect( int attempts )
        {
            // Shows the plain Connecting text with the spinner on for each retry notification.
            SetStatus( String.Format( CommonResource.Connecting ), Visibility.Visible, Visibility.Collapsed );
        }

        /// <summary>
        /// Container handlers follow the same split: steps in progress (encrypting, formatting,
        /// locking, creating, connecting) show the spinner, and their results hide it.
        /// </summary>
        private void OnEncryptingDrive()
        {
            SetStatus( CommonResource.EncryptingDrive, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnCreatingAndFormattingVirtualDrive()
        {
            SetStatus( CommonResource.CreatingAndFormattingVirtualDrive, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnLockingContainer()
        {
            SetStatus( CommonResource.LockingContainer, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnCreatingContainer()
        {
            SetStatus( CommonResource.CreatingContainer, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnContainerLocked()
        {
            SetStatus( CommonResource.ContainerLocked, Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnContainerCreated( string driveLetter )
        {
            // The drive letter fills the resource's placeholder; ContainerConnected below works
            // the same way.
            SetStatus( String.Format( CommonResource.ContainerCreated, driveLetter ), Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnContainerConnected( string driveLetter )
        {
            SetStatus( String.Format( CommonResource.ContainerConnected, driveLetter ), Visibility.Hidden, Visibility.Collapsed );
        }

        private void OnConnectingToContainer()
        {
            SetStatus( CommonResource.ConnectingToContainer, Visibility.Visible, Visibility.Collapsed );
        }

        private void OnSecureContainersManagerMigrationCompleted()
        {
            SetStatus( CommonResource.MoveCompleted, Visibility.Hidden, Visibility.Collapsed );
        }

        #region Getters & Setters
        public string Status
        {
            get
            {
                // In the designer the getter ignores the stored value and returns a fixed long
                // sample path, so the constructor's design-mode text is never displayed.
                if( WpfUtilities.IsInDesignMode )
                {
                    return @"LargeFileTest\LoooooooooooooooooongFolderName\longshot.mp4";
                }
                return _status;
            }
            set
            {
                // Comparing first means repeated identical messages raise no PropertyChanged.
                if( _status != value )
                {
                    _status = value;
                    // The name string must match the property name for bindings to refresh.
                    RaisePropertyChanged( "Status" );
                }
            }
        }
        
        public Visibility SpinnerVisibility
        {
            get
            {
                return _mSpinnerVisibility;
            }
            set
            {
                if( _mSpinnerVisibility != value )
                {
                    _mSpinnerVisibility = value;
                    RaisePropertyChanged( "SpinnerVisibility" );
                }
            }
        }

        public int FileOperationProgress
        {
            get
            {
                return _fileOperationProgress;
            }
            set
            {
                if( _fileOperationProgress != value )
                {
                    _fileOperationProgress = value;

                    RaisePropertyChanged( "FileOperationProgress" );
                }
            }
        }

        public Visibility FileOperationProgressVisibility
        {
            get
            {
                return _fileOperationProgressVisibility;
            }
            set
            {
                if( _fileOperationProgressVisibility != value )
                {
                    _fileOperationProgressVisibility = value;

                    // Collapsing the bar zeroes the progress value before this property's own
                    // notification, so bindings see FileOperationProgress change first.
                    if( value == Visibility.Collapsed )
                    {
                        FileOperationProgress = 0;
                    }

                    RaisePropertyChanged( "FileOperationProgressVisibility" );
                }
            }
        }
        #endregion
    }
}
