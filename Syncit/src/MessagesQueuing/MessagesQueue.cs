/*
 * Collects user-facing messages raised by server, sync-engine and desktop-edit events into one
 * de-duplicated first-in-first-out list and shows them one at a time as modal dialogs on the WPF
 * UI thread. Event handlers format resource strings and call the public Show methods. Each Show
 * method builds a MessageQueueItem and passes it to Enqueue, which locks the list, appends the
 * item and signals an AutoResetEvent. The background loop created by StartErrorMsgsQueue wakes on
 * that signal, or after at most one second. It reads the head item, shows it through
 * Dispatcher.Invoke and removes it only after the dialog closes. A MessageGatekeeper, shared by
 * the queued and the blocking paths, records shown ids so that suppressible and show-once messages
 * stay hidden for a while.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.L10N.StringRepository.Resources.ServerErrorsEAPI;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Syncit.Dialogs;

namespace Syncit.MessagesQueuing
{
    internal partial class MessagesQueue : ActionQueueBase
    {
        /// <summary>
        /// The instance is built on the first read of Instance. Its constructor subscribes to all
        /// the events, so nothing is collected before that first read.
        /// </summary>
        private static readonly Lazy<MessagesQueue> LazyInstance = new Lazy<MessagesQueue>(() => new MessagesQueue(ComponentsFactory.Server, ComponentsFactory.SyncEngine, ComponentsFactory.Logger, ComponentsFactory.DesktopEditProvider, ComponentsFactory.Configuration));
        public static MessagesQueue Instance
        {
            get { return LazyInstance.Value; }
        }

        /// <summary>
        /// Interval in minutes that ShowBlockingMessageOncePerSession passes to the gatekeeper; its
        /// size is what makes that method behave as once per session.
        /// </summary>
        private const int MinutesToSuppressDuringSession = 99999;
        /// <summary>
        /// HResult of the IOException raised when another process holds the file open.
        /// MoveFileToSyncLocation compares against it to show a dedicated dialog instead of only
        /// logging.
        /// </summary>
        private const int SharingViolationHResult = unchecked((int)0x80070020);
        /// <summary>
        /// Pending messages in display order. The head stays in the list while its dialog is open,
        /// so Enqueue's duplicate check also sees the message currently on screen.
        /// </summary>
        private readonly LinkedList<MessageQueueItem> _messages = new LinkedList<MessageQueueItem>();
        /// <summary>
        /// Signalled by Enqueue and Clear to wake the loop early. Because it resets automatically,
        /// each Set releases a single wait.
        /// </summary>
        private readonly AutoResetEvent _queuedItem = new AutoResetEvent(false);
        /// <summary>
        /// This is the list's own SyncRoot, so Clear, which locks
        /// ((ICollection)_messages).SyncRoot, takes the very same lock.
        /// </summary>
        private readonly object _messagesSyncRoot;
        private readonly MessageGatekeeper _messageGatekeeper;
        private readonly IConfiguration _config;
        private readonly ILogger _logger;
        private readonly ISyncEngine _syncEngine;
        private readonly IServerFacade _serverFacade;
        private readonly IDesktopEditProvider _desktopEditProvider;

        private MessagesQueue(IServerFacade serverFacade, ISyncEngine syncEngine, ILogger logger, IDesktopEditProvider desktopEditProvider, IConfiguration config)
        {
            _serverFacade = serverFacade;
            _syncEngine = syncEngine;
            _config = config;
            _desktopEditProvider = desktopEditProvider;
            _logger = logger;
            _messagesSyncRoot = ((ICollection)_messages).SyncRoot;
            // The gatekeeper's default suppression expiry comes from configuration, in hours;
            // ShowAndAllowSuppress puts the same value into the checkbox text.
            _messageGatekeeper = new MessageGatekeeper(_config.RecurrentMessageHoursToExpireSuspension);
            SubscribeToServerEvents();
            SubscribeToSyncEngineEvents();

            desktopEditProvider.ErrorOccurred += OnDesktopEditErrorOccurred;
            desktopEditProvider.CustomErrorOccurred += OnDesktopEditCustomErrorOccured;
        }

        /// <summary>
        /// Creates a fresh cancellation source and the loop task without starting it; starting and
        /// awaiting are left to the base Start.
        /// </summary>
        public async Task StartErrorMsgsQueue()
        {
            CancellationTokenSource = new CancellationTokenSource();
            BackgroundTask = new Task(ErrorMsgsActionHandler);
            await Start();
        }

        /// <summary>
        /// Drops every pending message. A dialog already on screen stays open, and the
        /// head-identity check in the loop's finally block stops its closing from removing some
        /// other item. The signal wakes the loop so it sees the empty list.
        /// </summary>
        public void Clear()
        {
            lock (((ICollection)_messages).SyncRoot)
            {
                _messages.Clear();
            }
            _queuedItem.Set();
        }

        private void SubscribeToServerEvents()
        {
            _serverFacade.FileExceedsMaxSizeToSend += OnserverFacadeFileExceedsMaxSizeToSend;
            _serverFacade.UploadFail += OnServerFacadeUploadFail;
            _serverFacade.QueueMessage += OnServerFacadeQueueMessage;
            _serverFacade.ShowOnceMessage += OnServerFacadeShowOnceMessage;
        }

        private void SubscribeToSyncEngineEvents()
        {
            _syncEngine.NotSyncable += OnSyncEngineNotSyncable;
            _syncEngine.InvalidCharacters += OnSyncEngineInvalidCharacters;
            _syncEngine.RenamedFolderOnServerWithInvalidCharacters += OnSyncEngineRenamedFolderOnServerWithInvalidCharacters;
            _syncEngine.RenamedFolderOnServerWithInvalidTrailingCharacter += OnSyncEngineRenamedFolderOnServerWithInvalidTrailingCharacter;
            _syncEngine.RenameOnServerFailed += OnSyncEngineRenameOnServerFailed;
            _syncEngine.NumberOfCharsAllowed += OnSyncEngineNumberOfCharsAllowed;
            _syncEngine.ProcessHoldsFile += OnSyncEngineProcessHoldsFile;
            _syncEngine.DeleteOnServerFailed += OnSyncEngineDeleteOnServerFailed;
        }

        private void OnserverFacadeFileExceedsMaxSizeToSend(string filePath, long fileSize, long maxSize)
        {
            // Only the limit, formatted as a memory-size string, goes into the text, next to the
            // file path.
            string message = string.Format(CommonResource.FileSizeExceedsMaxSizeToSend, filePath, maxSize.ToMemorySizeString());
            ShowAlways(message);
        }

        private void OnServerFacadeUploadFail(string filePath, string errorMessage)
        {
            string message = string.Format(CommonResource.FileUploadFailed, filePath, errorMessage, ComponentsFactory.Brandable.ProductName);
            ShowAlways(message);
        }

        private void OnServerFacadeQueueMessage(string id, string message, bool addToActivityWindow)
        {
            ShowAndAllowSuppress(id, message);
        }

        private void OnServerFacadeShowOnceMessage(string id, string message)
        {
            // Once this message has been shown, the same id is held back for 15 seconds.
            ShowOnce(id, message, TimeSpan.FromSeconds(15));
        }

        private void OnSyncEngineNotSyncable(string fullpath)
        {
            // The message is queued only when the item sits directly in the sync location root and
            // a MyFolder entry exists. The item carries MoveFile, so the dialog can offer to move
            // the file into MyFolder.
            string parentFolder = fullpath.GetParentDirectoryPath();
            RevInfo myFolder = ComponentsFactory.FileInfoRepository.MyFolder;

            if (parentFolder != null && parentFolder.Equals(ComponentsFactory.Configuration.SyncLocation) && myFolder != null)
            {
                string message = string.Format(CommonResource.CantSyncBrAppName, fullpath, ComponentsFactory.Brandable.ProductName, myFolder.FolderName);
                ShowAlways(message, true, fullpath);
            }
        }

        private void OnSyncEngineInvalidCharacters(string fileName, string invalidCharsInName)
        {
            string message = string.Format(CommonResource.NameOnServerWithInvalidCharacters, fileName, invalidCharsInName);
            // The id is constant, so suppressing one of these messages hides every later
            // invalid-character message, whatever the file.
            ShowAndAllowSuppress("NameOnServerWithInvalidCharacters", message);
        }

        private void OnSyncEngineRenamedFolderOnServerWithInvalidCharacters(string name, string oldName, char[] invalidChars)
        {
            string message = string.Format(CommonResource.RenamedFolderOnServerWithInvalidCharacters, name, oldName, invalidChars.ToCommaSeparatedString());
            ShowAndAllowSuppress("RenamedFolderOnServerWithInvalidCharacters", message);
        }

        private void OnSyncEngineRenamedFolderOnServerWithInvalidTrailingCharacter(string name, string oldName, char invalidChar)
        {
            string message = string.Format(CommonResource.RenamedFolderOnServerWithInvalidTrailingCharacter, name, oldName, invalidChar);
            ShowAndAllowSuppress("RenamedFolderOnServerWithInvalidTrailingCharacter", message);
        }

        private void OnSyncEngineDeleteOnServerFailed(DeleteFailed parameters)
        {
            string errorMessage;
            // The text is chosen by the server's EAPI error code. A null FolderId selects the file
            // wording and any other value selects the folder wording. With no error code, the
            // generic file wording is used whatever FolderId holds.
            if (!string.IsNullOrEmpty(parameters.EAPIError))
            {
                switch (parameters.EAPIError)
                {
                    case ("ERR_ENTITY_VIRUS_FOUND"):
                        {
                            errorMessage = string.Format(ServerErrorsEAPIResource.DeleteFailedQuarantined, parameters.Path);
                            break;
                        }
                    case ("ERR_ACCESS_USER"):
                        {
                            errorMessage = parameters.FolderId == null ? string.Format(ServerErrorsEAPIResource.DeleteFileFailedNoPermission, parameters.Path) : string.Format(ServerErrorsEAPIResource.DeleteFolderFailedNoPermission, parameters.Path);
                            break;
                        }
                    default:
                        {
                            errorMessage = parameters.FolderId == null ? string.Format(ServerErrorsEAPIResource.DeleteFileFailed, parameters.Path, ComponentsFactory.Brandable.ProductName) : string.Format(ServerErrorsEAPIResource.DeleteFolderFailed, parameters.Path, ComponentsFactory.Brandable.ProductName);
                            break;
                        }
                }
            }
            else
            {
                errorMessage = string.Format(ServerErrorsEAPIResource.DeleteFileFailed, parameters.Path, ComponentsFactory.Brandable.ProductName);
            }

            ShowAlways(errorMessage);
        }

        private void OnSyncEngineRenameOnServerFailed(RenameFailed parameters)
        {
            string message;
            // Same error-code mapping as for deletes, except that the no-permission text takes no
            // path.
            if (!string.IsNullOrEmpty(parameters.EAPIError))
            {
                switch (parameters.EAPIError)
                {
                    case ("ERR_ENTITY_VIRUS_FOUND"):
                        {
                            message = string.Format(ServerErrorsEAPIResource.RenameFailedQuarantinedFile, parameters.Path);
                            break;
                        }
                    case ("ERR_ACCESS_USER"):
                        {
                            message = ServerErrorsEAPIResource.RenameFailedNoPermission;
                            break;
                        }
                    default:
                        {
                            message = string.Format(ServerErrorsEAPIResource.RenameFailed, parameters.Path, ComponentsFactory.Brandable.ProductName);
                            break;
                        }
                }
            }
            else
            {
                message = string.Format(ServerErrorsEAPIResource.RenameFailed, parameters.Path, ComponentsFactory.Brandable.ProductName);
            }
            ShowAlways(message);
        }

        private void OnSyncEngineNumberOfCharsAllowed(string fullPath, string destinationFolder, bool isFolder)
        {
            string message;
            // Both cases report the length of the whole path. For example, a file whose full path
            // is 300 characters long reports 300, together with only its file name and the
            // destination folder.
            if (isFolder)
            {
                message = string.Format(CommonResource.ServerFolderOverMax, fullPath, fullPath.Length);
            }
            else
            {
                message = string.Format(CommonResource.ServerFileOverMax, Path.GetFileName(fullPath), destinationFolder, fullPath.Length);
            }
            ShowWithDefaultButtons(message, MessageBoxButtonEnum.OK);
        }

        private void OnSyncEngineProcessHoldsFile(string filePath, string processName)
        {
            // The path is converted by GetRevInfoStylePath before display. A blank process name
            // selects the generic "opened" text.
            var message = string.IsNullOrWhiteSpace(processName) ?
                string.Format(CommonResource.FileDownloadedButOpened, _config.GetRevInfoStylePath(filePath)) : 
                string.Format(CommonResource.FileDownloadedButBeingUsedByAnotherProcess, _config.GetRevInfoStylePath(filePath), processName);

            ShowAlways(message);
        }

        private void OnDesktopEditErrorOccurred(string message)
        {
            ShowAlways(message);
        }

        /// <summary>
        /// The ShowAlways overloads use an empty id and no suppress option. The loop therefore
        /// shows them unconditionally, through ShowMessage or, when MoveFile is set, through
        /// ShowFileMoveMessage.
        /// </summary>
        public void ShowAlways(string message)
        {
            Enqueue(new MessageQueueItem(string.Empty, false)
            {
                Message = message, 
                DefaultButtons = MessageBoxButtonEnum.OK
            });
        }

        /// <summary>
        /// With moveFile true, the loop routes the item to ShowFileMoveMessage, which moves
        /// fullPath when the dialog returns true. fullPath also takes part in Enqueue's duplicate
        /// check.
        /// </summary>
        public void ShowAlways(string message, bool moveFile, string fullPath)
        {
            Enqueue(new MessageQueueItem(string.Empty, false) { Message = message, MoveFile = moveFile, FullPath = fullPath });
        }

        /// <summary>
        /// The action's Buttons setting decides both the dialog buttons and which callbacks run
        /// after the dialog closes.
        /// </summary>
        public void ShowAlways(string message, MessageBoxAction action)
        {
            Enqueue(new MessageQueueItem(string.Empty, false) { Message = message, Action = action });
        }

        public void ShowWithDefaultButtons(string message, MessageBoxButtonEnum buttonsType, string fullPath = null)
        {
            Enqueue(new MessageQueueItem(string.Empty, false) { Message = message, FullPath = fullPath, DefaultButtons = buttonsType});
        }

        /// <summary>
        /// Queued with the suppress option turned on. The checkbox text is formatted with the
        /// configured expiry hours, for example 24.
        /// </summary>
        public void ShowAndAllowSuppress(string id, string message, MessageBoxAction action = null)
        {
            Enqueue(new MessageQueueItem(id, true)
            {
                Message = message, 
                SuppressOptionMessage = string.Format(CommonResource.DoNotShowSimilarMessages, _config.RecurrentMessageHoursToExpireSuspension), 
                Action = action
            });
        }

        /// <summary>
        /// Keeps the id but turns the option off, so the loop takes the ShowMessageOnce path. The
        /// gatekeeper then holds the id back for timeIntervalToSuppress after it is shown.
        /// </summary>
        public void ShowOnce(string id, string message, TimeSpan timeIntervalToSuppress, MessageBoxAction action = null)
        {
            Enqueue(new MessageQueueItem(id, false) { Message = message, TimeIntervalToSuppress = timeIntervalToSuppress, Action = action });
        }

        public void ClearMessageGatekeeper()
        {
            _messageGatekeeper.Clear();
        }

        /// <summary>
        /// Bypasses the queue and its duplicate check. Dispatcher.Invoke blocks the caller until
        /// the modal dialog is closed.
        /// </summary>
        public static void ShowBlockingMessage(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new MessageDialog(message, MessageBoxButton.OK);
                dlg.ShowDialog();
            });
        }

        public void ShowBlockingMessageOnce(string id, string message, TimeSpan timeIntervalToSuppress)
        {
            // The id is marked suppressed before the dialog opens, so a second call with the same
            // id made while the dialog is up is already turned away.
            if (_messageGatekeeper.CanDisplay(id, timeIntervalToSuppress))
            {
                _messageGatekeeper.SuppressItem(id);
                ShowBlockingMessage(message);
            }
        }

        public void ShowBlockingMessageOncePerSession(string id, string message)
        {
            ShowBlockingMessageOnce(id, message, TimeSpan.FromMinutes(MinutesToSuppressDuringSession));
        }

        private void Enqueue(MessageQueueItem item)
        {
            // Null items are ignored, and no signal is sent.
            if (item == null)
            {
                return;
            }

            
            lock (_messagesSyncRoot)
            {
                // A new item is a duplicate when it and a pending item have equal non-null
                // FullPath values, or when their Message texts match. Because && binds tighter
                // than ||, the text test also applies to items without paths. A duplicate returns
                // before the signal is sent.
                if (_messages.Any(queueItem => item.FullPath != null  && queueItem.FullPath != null && queueItem.FullPath.Equals(item.FullPath) || queueItem.Message == item.Message))
                {
                    return;
                }

                // Blank texts are logged together with the caller's stack and never queued, but
                // the signal below still fires.
                if (string.IsNullOrWhiteSpace(item.Message))
                {
                    _logger.WriteLine(Severity.Verbose, "Empty message came from :" + Environment.NewLine + LoggingHelper.GetStack());
                }
                else
                {
                    _messages.AddLast(item);
                }
            }
            // Set is called outside the lock. A wake with nothing new simply runs an empty drain.
            _queuedItem.Set();
        }

        private void ErrorMsgsActionHandler()
        {
            // Runs on the background task until StopRequested is set. Each pass waits at most one
            // second for a signal, then drains the list one item at a time.
            do
            {
                _queuedItem.WaitOne(1000);

                do
                {
                    if (_messages.Count > 0)
                    {
                        MessageQueueItem item;
                        lock (_messagesSyncRoot)
                        {
                            // Only the head is read. It stays in the list during display, so
                            // Enqueue keeps rejecting duplicates of it.
                            item = _messages.First.Value;
                        }
                        try
                        {
                            Dispatcher dispatcher = Application.Current.Dispatcher;
                            // Invoke is synchronous, so this thread waits until the dialog and its
                            // follow-up work finish. That keeps dialogs strictly one at a time.
                            dispatcher.Invoke(() =>
                            {
                                // The order of these checks decides the route. MoveFile comes
                                // first, then the suppress option, then a non-empty id (show
                                // once), then custom buttons; anything else gets a plain dialog.
                                if (item.MoveFile)
                                {
                                    ShowFileMoveMessage(item);
                                }
                                else if (item.EnableOptionToSuppress)
                                {
                                    ShowMessageWithOptionToSuppress(item);
                                }
                                else if (!string.IsNullOrWhiteSpace(item.Id))
                                {
                                    ShowMessageOnce(item);
                                }
                                else if (item.CustomButtons != null)
                                {
                                    ShowMessageWithCustomButtons(item);
                                }
                                else
                                {
                                    ShowMessage(item);
                                }
                            });
                        }
                        catch (Exception e)
                        {
                            // Errors from the dialog code are logged here, including the
                            // ArgumentOutOfRangeException that ProcessMessageBoxAction throws, and
                            // the item is still removed in the finally block.
                            _logger.LogException(e, "");
                        }
                        finally
                        {
                            // The shown item is removed only after its dialog has closed, whether it
                            // succeeded or failed, and only if it is still at the head.
                            lock (_messagesSyncRoot)
                            {
                                // While the dialog was open, Clear may have emptied the list and a
                                // later Enqueue may have put a different item at the head.
                                if (_messages.First != null && ReferenceEquals(_messages.First.Value, item))
                                {
                                    _messages.RemoveFirst();
                                }
                            }
                        }
                    }
                } while (_messages.Count > 0);

            } while (!StopRequested);
        }

        private void ShowMessageWithOptionToSuppress(MessageQueueItem item)
        {
            // With no interval given, the gatekeeper applies its configured expiry. A true dialog
            // result records the id, so later items with the same id are held back.
            if (_messageGatekeeper.CanDisplay(item.Id))
            {
                var dlg = new MessageDialog(item);
                bool? dialogResult = dlg.ShowDialog();
                if (dialogResult == true)
                {
                    _messageGatekeeper.SuppressItem(item.Id);
                }
            }
        }

        private void ShowMessageOnce(MessageQueueItem item)
        {
            // The id is recorded after the dialog closes, whatever the user chose, which starts
            // the item's own suppression interval.
            if (_messageGatekeeper.CanDisplay(item.Id, item.TimeIntervalToSuppress))
            {
                var dlg = new MessageDialog(item);
                dlg.ShowDialog();
                _messageGatekeeper.SuppressItem(item.Id);
            }
        }

        private static void ShowMessage(MessageQueueItem item)
        {
            // Buttons are OK when there is no action; otherwise they come from the action, along
            // with any non-empty captions. A null dialog result is passed on as false.
            var dlg = new MessageDialog(item.Message, item.Action == null ? MessageBoxButton.OK : item.Action.Buttons);
            if (item.Action != null && !string.IsNullOrEmpty(item.Action.YesButtonCaption))
            {
                dlg.YesButtonCaption = item.Action.YesButtonCaption;
            }
            if (item.Action != null && !string.IsNullOrEmpty(item.Action.NoButtonCaption))
            {
                dlg.NoButtonCaption = item.Action.NoButtonCaption;
            }

            var dialogResult = dlg.ShowDialog();
            ProcessMessageBoxAction(item, dialogResult == true);
        }

        private static void ShowMessageWithCustomButtons(MessageQueueItem item)
        {
            // The dialog result is not read in this path, and no action runs.
            var dlg = new MessageDialog(item.Message, item.CustomButtons, item.DefaultButtons);
            dlg.ShowDialog();
        }

        private void ShowFileMoveMessage(MessageQueueItem item)
        {
            var dlg = new MessageDialog(item);

            bool? dialogResult = dlg.ShowDialog();
            // Only a true result moves the file; otherwise the file stays where it is.
            if (dialogResult == true)
            {
                MoveFileToSyncLocation(item);
            }
        }

        private static void ProcessMessageBoxAction(MessageQueueItem item, bool dialogResult)
        {
            // OK runs OkAction. YesNo runs YesAction or NoAction according to the result. Both
            // branches complete ActionCompletionSource with true, so an awaiting caller resumes.
            // Any other button set throws, and the loop logs that exception.
            if (item.Action != null)
            {
                switch (item.Action.Buttons)
                {
                    case MessageBoxButton.OK:
                        item.Action.OkAction();
                        // sets the task of the result to 'Completed' (method used to signal an operation has finished)
                        item.Action.ActionCompletionSource.SetResult(true);
                        break;
                    case MessageBoxButton.YesNo:
                        if (dialogResult)
                        {
                            item.Action.YesAction();
                        }
                        else
                        {
                            item.Action.NoAction();
                        }
                        // signalling the messege box action has completed in both cases
                        item.Action.ActionCompletionSource.SetResult(true);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// The target path is a root (the secure-container app-data folder when the current login
        /// uses one, otherwise the sync location) combined with MyFolder's path and the file name.
        /// </summary>
        private void MoveFileToSyncLocation(MessageQueueItem item)
        {
            string fileName = System.IO.Path.GetFileName(item.FullPath);
            RevInfo myFolder = ComponentsFactory.FileInfoRepository.MyFolder;

            // safety net, check myFolder :)
            if (fileName != null  && myFolder != null)
            {
				try
				{
					string newPath = myFolder.Path;
					if (ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer())
					{
						string folderPath = ComponentsFactory.SecureContainersManager.GetAppDataFilePathForSecureContainers();
						newPath = Path.Combine(folderPath, newPath, fileName);
					}
					else
					{
						// For example, a sync location of C:\Sync, a MyFolder path of "My Files"
						// and a file named a.txt give C:\Sync\My Files\a.txt.
						newPath = Path.Combine(ComponentsFactory.Configuration.SyncLocation, newPath, fileName);
					}

					// An existing target is overwritten by copying; the source is then deleted
					// through the sync engine without triggering its watchers. File.Move would
					// throw if the target already existed.
					if (File.Exists(newPath))
					{
						// file with same name exists, overwrite it
						File.Copy(item.FullPath, newPath, true);
						_syncEngine.DeleteFileWithoutWatchers(item.FullPath);
					}
					else
					{
						File.Move(item.FullPath, newPath);
					}
				}
				catch (Exception e)
				{
					// This code runs on the UI thread, so a sharing violation can open its own
					// dialog directly; any other failure is only logged.
					if (e.HResult == SharingViolationHResult)
					{
						var dlg = new MessageDialog(string.Format(CommonResource.CantMoveInUseFile, item.FullPath), MessageBoxButton.OK);
						dlg.ShowDialog();
					}
					else
					{
						_logger.LogException(e, "");
					}
				}

				// If the case that the current file was marked as NotSyncable, we should remove it.				
				if (_syncEngine.NotSyncableFilesContains(item.FullPath))
				{
					// Reached whether the move succeeded or failed, so the path leaves the
					// not-syncable list in both cases.
					_syncEngine.NotSyncableFilesRemove(item.FullPath);
				}

			}

        }		
	}
}
