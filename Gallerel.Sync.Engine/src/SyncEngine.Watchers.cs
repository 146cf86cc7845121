using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.Utilities.PInvoke;
using Microsoft.Win32;
using Expression = System.Linq.Expressions.Expression;
using Gallerel.L10N.StringRepository.Resources.Common;
using Newtonsoft.Json.Linq;

namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        private void SecureContainersManagerWipingContainer()
        {
            DisableWatchers();
        }

        private void SecureContainersManagerLockingContainer()
        {
            DisableWatchers();
        }

        private void _serverFacade_FileExceedsMaxSizeToSend(string filePath, long fileSize, long maxSize)
        {
            NotSyncableFiles.AddOrUpdate(ReasonNotToSync.ExceedsMaxFileSizeLimit, _syncConfig.GetFullPath(filePath));
        }

        private void FoldersToSync_FolderSyncableStateChanged(string folderName, bool syncable)
        {
            try
            {

                var folderRevInfo = _fileInfoRepository.GetRevInfo(folderName);
                if (folderRevInfo != null)
                {
                    // A folder marked unsyncable flags its entries, so deletes made while it is
                    // unsyncable are not later synced as deletes.
                    _fileInfoRepository.Set_DeletedDuringUnsyncableState_InFolder(folderRevInfo, !syncable);
                    _fileInfoRepository.Save(false);
                }

            }
            catch (Exception ex)
            {

                _logger.LogException(ex, "");

            }
        }

        /// <summary>
        /// Removes every repository entry whose top folder is set not to sync. Entries are
        /// collected first, because removing them while looping over Values would change the
        /// collection.
        /// </summary>
        private void UserConfig_FoldersToSyncUpdated(List<FolderToSync> folders)
        {
            if (folders == null)
            {
                return;
            }

            var notSyncableFolders = new List<String>();
            var notSyncableFolderPaths = new List<String>();

            foreach (var folderToSync in folders)
            {

                if (!folderToSync.Sync)
                {
                    notSyncableFolderPaths.Add(folderToSync.Name);
                }

            }

            foreach (var revInfo in _fileInfoRepository.Values)
            {
                var parentRev = _fileInfoRepository.GetTopRevInfo(revInfo);
                if(parentRev!=null)
                {
                    if(notSyncableFolderPaths.Contains(parentRev.Path,StringComparer.OrdinalIgnoreCase))
                    {
                        notSyncableFolders.Add(revInfo.Path);
                    }
                } else
                {
                    _logger.WriteLine(Severity.Verbose, string.Format("Cannot find a parent for the RevInfo - '{0}'", revInfo));
                }
            }

            foreach (var folderPath in notSyncableFolders)
            {
                _fileInfoRepository.Remove(folderPath, true);
            }
        }

#if OLDER_COPY
        private async void OnFileSystemWatcherCreated(FileSystemEventArgs e)
        {
            var nm = Path.GetFileName(e.FullPath);

            #region Ignore Standard file name for new text doc, excel, power point

            bool ignoreCreate = ContainsNewContent(nm);

            if (ignoreCreate) return;

            #endregion

            _logger.WriteLine(Severity.Verbose, String.Format("File Created Found {0}", e.FullPath));

            #region create

            var directoryParent = Directory.GetParent(e.FullPath);
            string parentPath = _syncConfig.GetRevInfoStylePath(directoryParent.FullName);
            RevInfo parentRevInfo = _fileInfoRepository.GetRevInfo(parentPath);
            FolderToSync folderToSync = _foldersToSync.GetFolderToSync(parentRevInfo);
            
            // With SyncEmptyFolders off, a create with an empty name is ignored. GetFileName
            // returns "" only for paths that end in a separator.
            if (folderToSync != null && (!folderToSync.SyncEmptyFolders && String.IsNullOrEmpty(nm)))
            {
                return;
            }

            #region WorkFlowV2 - Force modified RevInfo for ToBeSynced and to be Uploaded in next sync cycle.

            // && binds before ||: an Office temp file that exists gets an entry even outside any
            // sync folder, and any create inside a sync folder gets one too.
            if (e.ChangeType == WatcherChangeTypes.Created && 
                (File.Exists(e.FullPath) && IoFileOps.IsMsOfficeTempFile(e.FullPath) || folderToSync != null))
            {
                RevInfo rev = new RevInfo();
                rev.Path = _syncConfig.GetRevInfoStylePath(e.FullPath); ;
                if (File.Exists(e.FullPath))
                {
                    rev.Size = new FileInfo(e.FullPath).Length;
                    rev.Mime_Type = MimeType.GetMimeType(e.FullPath);

                }
                else
                {
                    rev.Size = 0;
                }
                // For a path that no longer exists, GetLastWriteTimeUtc gives a fixed placeholder
                // time, not an exception.
                rev.ModifiedOn = File.GetLastWriteTimeUtc(e.FullPath);

                _fileInfoRepository.Add(rev);
                _fileInfoRepository.Save();
                _logger.WriteLine(Severity.Verbose, "ToBeSynced on Create, MsOffice Temp File Path Found [ " + e.FullPath + " ] Flags [ " + rev.Flags + " ]");
            }

            #endregion
            
            // Any time the parent directory no longer exists, return.
            if (!DirectoryOrFileExists(directoryParent.FullName, "Ignoring OnFileSystemWatcherCreated Create: Failed in loading revinfo for " + directoryParent.FullName))
            {
                return;
            }

            //File upload not happen image file rename, When two events fired most of the time the first file rename folder changed becomes off.
            if ((parentRevInfo != null && parentRevInfo.IsTemporarilyUnavailable) && !String.IsNullOrEmpty(parentRevInfo.TemporarilyUnavailableState))
            {
                return;
            }
            
            AddtoCreateQueueFromFileWatcher(nm, e.FullPath);

            #endregion

        }

        private async void OnFileSystemWatcherChanged(FileSystemEventArgs e)
        {
            _logger.WriteLine(Severity.Verbose, "On Change Called" + e.FullPath + "");
            System.Diagnostics.Debug.WriteLine("[Change]: " + e.FullPath + " " + WatcherChangeTypes.Changed);
            try
            {
                var directoryParent = Directory.GetParent(e.FullPath);
                string parentPath = _syncConfig.GetRevInfoStylePath(directoryParent.FullName);
                RevInfo parentRevInfo = _fileInfoRepository.GetRevInfo(parentPath);
             
                //Change Modified Time
                var modifiedTime = File.GetLastWriteTime(e.FullPath);
                // FileInfo.Length throws for a directory or a missing file. The catch below then
                // logs it, so folder change events never reach the checks that follow.
                var fileSize = new FileInfo(e.FullPath).Length;
                //To handle changes for the empty folder get the modiifed time of the folder it its path matches the full path.
                if (e.FullPath == _syncConfig.SyncLocation)
                {
                    modifiedTime = Directory.GetLastWriteTime(e.FullPath);
                }
                else
                {
                    fileSize = new FileInfo(e.FullPath).Length;
                }

                #region WorkFlowV2 - Force modified RevInfo for ToBeSynced
                //.exe files are not auto saved for new folders
                /*If File type is Temp file and (Folder is Auto Sync or is in Folders to Sync List) or (User defined file pattern) =>(ToBeSynced)  */

                /* If we edit and save while sync is in progress the RevInfo is being wrongly marked as for Sync - TooManyMd5Retries.
                 * Firstly we adjust to prevent such a scenario where we ignore marks RevInfo as TooManyTary istead of TooManyMd5Retries if a RevInfo is in XProCmd.
                 * RemoteRevUpdated will be false if an XProCmd will Update RevInfo.
                 * SecondLy this issue has effect on Pro2 WorkFlowV2 a seperate thread running continously so will check that RevInfo is not in XProCmd*/

                if ((File.Exists(e.FullPath) && IoFileOps.IsMsOfficeTempFile(e.FullPath)))
                {
                    var revInfo = _fileInfoRepository.GetRevInfo(_syncConfig.GetRevInfoStylePath(e.FullPath));
                    // parentRevInfo and revInfo are used without a null check. An untracked path
                    // throws here, and the catch logs it.
                    if (parentRevInfo.IsUploadable() || revInfo.IsUploadable())
                    {
                        var allow = true;
                        // A retried file with an unchanged size is not marked again. This prevents
                        // an edit during sync from marking it for another pass.
                        if (revInfo.TryCount > 0 && revInfo.Size.Value == fileSize)
                            allow = false;

                        if (allow)
                        {
                            revInfo.ModifiedOn = modifiedTime;
                            revInfo.Size = fileSize;
                            _fileInfoRepository.Add(revInfo);
                            _fileInfoRepository.Save();
                            _logger.WriteLine(Severity.Verbose, "ToBeSynced on Change for file with name pattern [  " + e.FullPath + " ] Flags [ " + revInfo.Flags + " ]");
                        }
                    }
                    else if (revInfo.TryCount > 0 && revInfo.IsTooManyMd5Retries() && revInfo.Size.Value != fileSize)
                    {
                        revInfo.Flags &= ~RevInfoFlags.TooManyMd5Retries;
                        revInfo.ModifiedOn = modifiedTime;
                        revInfo.Size = fileSize;
                        _fileInfoRepository.Add(revInfo);
                        _fileInfoRepository.Save();
                        _logger.WriteLine(Severity.Verbose, "ToBeSynced on Change for file with name pattern [  " + e.FullPath + " ] Flags [ " + revInfo.Flags + " ]");
                    }

                }

                #endregion
                
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "");
            }
        }
#endif

#if OLDER_COPY
        private async void OnFileSystemWatcherRenamed(RenamedEventArgs e)
        {
            _logger.WriteLine(Severity.Verbose, String.Format("File Rename Found: Old {0} New {1}", e.OldFullPath, e.FullPath));
            System.Diagnostics.Debug.WriteLine("[Rename User's  Debug Window]:   New Name: " + e.FullPath + "  , OldName: " + e.OldFullPath + "  , ChangeType " + WatcherChangeTypes.Renamed);
            var queueItem = _actionQueueManager.FindQueueItem(e.OldFullPath);
            var oldFileName = Path.GetFileName(e.OldFullPath);
            var newFilename = Path.GetFileName(e.FullPath);

            // Rename on Office files while open should not trigger sync actions
            if ((!String.IsNullOrEmpty(oldFileName) && oldFileName[0] == '~') ||
                (oldFileName != null && oldFileName.Contains("~$")))
            {
                // Ignore temp named files like ~wrf4455.tmp
                _logger.WriteLine(Severity.Verbose, "Ignoring Rename back/fwd [ " + oldFileName + " ] = [ " + newFilename + " ] for File while Open");
                return;
         
            }

            #region Ignore Standard file name for new text doc, excel, power point

            var newName = Path.GetFileNameWithoutExtension(e.FullPath);
            // oldFileName keeps its extension but newName does not. The check is a substring match
            // on the default names of new documents, so it works either way.
            bool ignoreCreate = IsStandardFileName(oldFileName) && IsStandardFileName(newName);
            if (ignoreCreate) return;

            #endregion
            
            #region Symantec WorkAround: endpoint protection fires a rename and the reverse rename instead of a create
            var allow = false;
            var oldName = Path.GetFileName(e.OldFullPath); // e.gList.txt.aaa
            var oldPath = Directory.GetParent(e.OldFullPath); //  e.gc:\\syncfolder\\newfolder

            // Old name has the anti-fraud extension: if the file without it is a supported or
            // Office temp type and is not tracked, the extensioned file is deleted and the event
            // is consumed.
            if (oldName.EndsWith(_syncConfig.AntiFraudExtention) && !Directory.Exists(e.OldFullPath))
            {
                string actualFile = e.OldFullPath.Substring(0, e.OldFullPath.Length - _syncConfig.AntiFraudExtention.Length);

                if (IoFileOps.IsSupportedFileType(actualFile) || IoFileOps.IsMsOfficeTempFile(actualFile))
                {
                    // The Substring call here keeps the whole path, so the file that gets deleted
                    // is e.OldFullPath itself, extension included.
                    if (!_fileInfoRepository.GetKeys().Contains(_syncConfig.GetRevInfoStylePath(e.OldFullPath)))
                    {
                        // Download temp files are not deleted in the download folder when Symantec is enabled
                        IoFileOps.DeleteFileIfExist(e.OldFullPath.Substring(0, e.OldFullPath.Length));
                        allow = true;
                    }
                }
            }
            else
            {
                // Otherwise, a supported file whose anti-fraud twin is not tracked is renamed back
                // to its old name plus the extension, with the watchers off. This happens even
                // when the file is new or moved. Every branch that sets allow ends handling of the
                // event.
                string actualFile = e.OldFullPath;
                string AntiFraudFile = e.FullPath + _syncConfig.AntiFraudExtention;
                if (IoFileOps.IsSupportedFileType(actualFile) || IoFileOps.IsMsOfficeTempFile(actualFile))
                {

                    if (!_fileInfoRepository.GetKeys().Contains(_syncConfig.GetRevInfoStylePath(AntiFraudFile)))
                    {

                        RenameFolderWithoutWatchers(e.FullPath, e.OldFullPath + _syncConfig.AntiFraudExtention);
                        allow = true;
                    }
                }
            }

            if (allow) return;
            #endregion
            
            #region create

            //Move
            if ((e.OldFullPath == null ||
                 File.Exists(_syncConfig.GetFullPath(_syncConfig.GetParentRevInfoStylePath(e.FullPath)))) && oldName != null &&
                (oldName.Contains(L10N.StringRepository.Resources.Common.CommonResource.RecyleBinName) ||
                 oldName.StartsWith("$R")))
            {
                _logger.WriteLine(Severity.Verbose, "Ignoring Rename: moved to or from recycle bin");
                return;
            }

            oldFileName = Path.GetFileName(e.OldFullPath);
            // A folder that gains the Shared By suffix under the sync root is treated as a new
            // share, not as a rename.
            if (e.FullPath.Contains(_syncConfig.SyncLocation + _syncConfig.SharedByLeft)
                && !e.OldFullPath.Contains(_syncConfig.SharedByLeft))
            {
                CreateShareFolder(e.FullPath);
                return;
            }


            var oldFullPath = e.OldFullPath;
            var newFullPath = e.FullPath;

            // suffix has been changed
            if (SkipRenameAfterSuffixChange(oldFullPath, ref newFullPath, ref newFilename))
            {
                return;
            }

            //Check if the rename was a result of TempFile rename
            if (!Directory.Exists(newFullPath) && IoFileOps.IsMsOfficeTempFile(oldName))
            {
                _logger.WriteLine(Severity.Verbose, "File Was Rename as a Result of TemporaryFile Rename, So AddtoCreateQueue: " + e.OldFullPath + " :" + oldName + " ");
                //Use a create instead because old file was temp, we are not sure if the file already exists with a new name
                var response = AddtoCreateQueue(newFilename, newFullPath, CancellationToken.None);
                return;
            }

            if (queueItem == null)
            {
                // The new path is removed from the pending file ops queue before the rename is
                // handled.
                Gallerel.Sync.Common.FileSystemOps.FileOpsQueue.Remove(Path.GetFullPath(e.FullPath), 0);
                var path = _syncConfig.GetRevInfoStylePath(e.FullPath);

                //Since similar named files or folders are used when a conflict happens we need to update all their sub files and reinsert them
                if (IsAutoSyncFolder(path))
                {
                    return;
                }

                /* With WorkflowV2 seperation of event capturing and procesing depends on RevInfo in repository.For Rename to work we need that when it happens the rename of repository given with new name.
                *  Also for a folder if it is not ToBeSynced nothing happens in repository when renamed happens we should take care of it.
                */

                System.Diagnostics.Debug.WriteLine("Renaming File/Folder " + oldFullPath + " " + path);

                //Check if Rename Conflict File Sync Permission has been Revoked
                bool isRenameDetectassible = CanRenameBeDetected(_fileInfoRepository.GetRevInfo(newFullPath));
                if (!isRenameDetectassible)
                {
                    return;
                }


                /* WorkFlowV2 - RenameFolder handled in SyncFolders in each cycle based on RevInfo in repository [Renaming]
                   Rename queuing happens each time rename folder request is found in LocalActionProcessor in SyncFolders() [Triggering]
                   If a file is downloaded during that proccess the event handler queues folder rename request so from folder rename process
                   which infact happened in SyncFolders is nullified. It will be taken care of next cycle along with other sub files.
                   */
                if (Directory.Exists(e.FullPath))
                {
                    var revInfo = _fileInfoRepository.GetRevInfo(path);
                    var folderExists = DirectoryOrFileExists(e.FullPath, "");
                    // A renamed root or top shared folder only updates its FolderToSync entry: the
                    // path is rewritten for synced folders, and the new path is added for unsynced
                    // ones. No rename action is queued.
                    if (revInfo.IsRoot || revInfo.IsTopShared)
                    {
                        FolderToSync folder = _foldersToSync.GetFolderToSync(revInfo);
                        if (folder == null) return;
                        if (folder.Sync)
                        {
                            folder.FullPath = _syncConfig.GetRevInfoStylePath(e.FullPath);

                            if (folderExists)
                            {
                                _foldersToSync.Save();
                            }

                            return;
                        }
                        else
                        {
                            if (folderExists)
                            {
                                _foldersToSync.Add(_syncConfig.GetRevInfoStylePath(e.FullPath));
                            }
                        }
                        return;
                    }
                    else
                    {
                        EnqueueActionItemAndFireEvent(QueueAction.RenameFolder, newFilename, newFullPath, oldFileName, oldFullPath);
                        return;
                    }
                }
                else
                {

                    // Hindi/foreign language file not auto sync after rename
                    if ((!String.IsNullOrEmpty(oldFileName) && IoFileOps.IsSupportedFileType(oldName) && IoFileOps.IsSupportedFileType(newFilename)))
                    {
                        if (IoFileOps.IsSupportedFileType(oldName) &&
             ((IoFileOps.IsForeignLanguage(oldName, _fileInfoRepository.GetRevInfo(path).MimeTypeExtension))
             || (IoFileOps.IsForeignLanguage(newFilename, _fileInfoRepository.GetRevInfo(path).MimeTypeExtension)
                  && _fileInfoRepository.GetRevInfo(path) != null && _fileInfoRepository.GetRevInfo(path).IsUploadable())))
                        {
                            /* Hindi/Japaaneses/foreign language file not auto sync after rename if file extensions in english but file name is in foreign lang */
                            EnqueueActionItemAndFireEvent(QueueAction.RenameFile, newFilename, newFullPath, oldFileName, oldFullPath);
                            return;
                        }

                    }

                    var revInfo = _fileInfoRepository.GetRevInfo(path);
                    if (revInfo != null && revInfo.IsUploadable())
                    {
                        FileInfo fi = new FileInfo(e.FullPath);

                        //Eio2.0 rename file should not sync when only time has been changed for PM
                        if (fi.Exists)
                        {
                            var fileExtExist = IoUtils.GetFileExtension(oldFileName) == IoUtils.GetFileExtension(newFilename);
                            if (fileExtExist && (IoUtils.GetFileName(oldFileName, true) == IoUtils.GetFileName(fi.Name, true)))
                            {
                                return;
                            }
                        }
                        // The repository entry is renamed before the action is queued, because
                        // processing reads the entry under its new path.
                        _fileInfoRepository.RenameRevInfo(e.FullPath, e.OldFullPath);
                        EnqueueActionItemAndFireEvent(QueueAction.RenameFile, newFilename, newFullPath, oldFileName, oldFullPath);

                    }
                }
                return;
            }

            // Renames out of an auto sync folder are not followed.
            if (_foldersToSync.GetFolderToSync(_syncConfig.GetRevInfoStylePath(e.OldFullPath)) != null)
            {
                //If its a autosync folder dont rename.
                return;
            }
            #endregion

            #region overwrite

            //No need to insert to the queue, the file data was overwritten and a cehcksum request was added when write was perfomed.
            if (queueItem != null)
            {
                //modify queue obj
                queueItem.Action = QueueAction.Create;
                queueItem.ChangeName(newFilename, newFilename);
                queueItem.FileName = newFullPath;
                System.Diagnostics.Debug.WriteLine("overwriting...");
                return;
            }

            #endregion
        }
#endif

        private bool CanRenameBeDetected(RevInfo folderRevInfo)
        {
            var flag = false;

            if (folderRevInfo != null)
            {
                FolderToSync folder = _foldersToSync.GetFolderToSync(folderRevInfo);
                var folderTobeSynced = (folder != null && folder.Sync);
                flag = (folderRevInfo.ContinuousSync || (folderTobeSynced));
            }
            return flag;
        }

        private bool CanCreateBeDetected(string newPath)
        {
            DirectoryInfo directoryInfo = Directory.GetParent(newPath);
            string revStylePath = _syncConfig.GetRevInfoStylePath(directoryInfo.FullName);
            RevInfo revInfo = _fileInfoRepository.GetRevInfo(revStylePath);
            return CanFileOperationsBeDetected(revInfo, true);
        }

        private bool CanFileOperationsBeDetected(RevInfo currentRevInfo, bool useParentRevInfo = false)
        {
            var flag = false;

            if (currentRevInfo != null)
            {
                if (currentRevInfo.ContinuousSync)
                {
                    flag = true;
                }
                else if ((!useParentRevInfo && currentRevInfo.IsRoot) || currentRevInfo.IsTopShared)
                {
                    var folderRevInfo = _foldersToSync.GetFolderToSync(currentRevInfo);
                    if (folderRevInfo != null)
                    {
                        flag = folderRevInfo.Sync;
                    }
                }
                else
                {
                    var topRevInfo = _fileInfoRepository.GetTopRevInfo(currentRevInfo);
                    if (topRevInfo != null)
                    {
                        FolderToSync folder = _foldersToSync.GetFolderToSync(topRevInfo);
                        flag = ((topRevInfo.ParentId == "0" || topRevInfo.ContinuousSync  ) && folder != null && folder.Sync);
                    }
                }
            }
            return flag;
        }

        private bool SkipRenameAfterSuffixChange(string oldPath, ref string newPath, ref string newName)
        {
            var skip = false;

            if (oldPath.Contains(_syncConfig.SharedByLeft))
            {
                if (!newPath.Contains(_syncConfig.SharedByLeft))
                {
                    _logger.WriteLine(Severity.Warning, "New folder name does not contain Shared By suffix or has it changed partially or completely. Reverting rename...");
                    skip = RenameFolderWithoutWatchers(newPath, oldPath);
                }
                else
                {
                    // Everything before the Shared By marker is compared between old and new
                    // names. The account id is the text after that prefix, up to the next
                    // separator.
                    string oldSuffix = oldPath.Substring(0, oldPath.IndexOf(_syncConfig.SharedByLeft, StringComparison.Ordinal));
                    string newSuffix = newPath.Substring(0, newPath.IndexOf(_syncConfig.SharedByLeft, StringComparison.Ordinal));

                    // TrimStart strips a set of characters, not a prefix. Any leading characters
                    // that happen to appear in the prefix are removed as well.
                    var oldAcountId = oldPath.TrimStart(oldSuffix.ToCharArray());
                    var indexOfPathSeparator = oldAcountId.IndexOf(System.IO.Path.DirectorySeparatorChar);
                    if (indexOfPathSeparator != -1)
                    {
                        oldAcountId = oldAcountId.Substring(0, indexOfPathSeparator);
                    }

                    var newAccountId = newPath.TrimStart(newSuffix.ToCharArray());
                    indexOfPathSeparator = newAccountId.IndexOf(System.IO.Path.DirectorySeparatorChar);
                    if (indexOfPathSeparator != -1)
                    {
                        newAccountId = newAccountId.Substring(0, indexOfPathSeparator);
                    }

                    if (oldSuffix != newSuffix)
                    {
                        var oldSuffixWithoutWhitespaces = oldSuffix.TrimEnd(' ');
                        var newSuffixWithoutWhitespaces = newSuffix.TrimEnd(' ');
                        // A change that only removed trailing spaces before the marker is
                        // reverted.
                        if (oldSuffixWithoutWhitespaces == newSuffixWithoutWhitespaces
                            && newSuffix.Length < oldSuffix.Length)
                        {
                            _logger.WriteLine(Severity.Warning, "New folder name doesn't contain whitespace between folder name and Shared By suffix. Reverting rename...");
                            skip = RenameFolderWithoutWatchers(newPath, oldPath);
                        }
                        else
                        {
                            // A change that only added spaces is reverted too.
                            if (newSuffix.Contains(oldSuffix))
                            {
                                var tempSuffix = newSuffix.Replace(oldSuffix, string.Empty);
                                if (tempSuffix.All(c => c == ' '))
                                {
                                    _logger.WriteLine(Severity.Warning, "New folder name contains more than one whitespace between folder name and Shared By suffix. Reverting rename...");
                                    return RenameFolderWithoutWatchers(newPath, oldPath);
                                }
                            }
                            var temp = newPath;
                            // Any other change to the prefix is kept, but the folder is renamed to
                            // "<prefix> <old account id>". The account part can therefore never be
                            // changed by the user. skip stays false, so the caller continues with
                            // the corrected names.
                            newPath = string.Format("{0} {1}", newSuffix.TrimEnd(' '), oldAcountId);
                            newName = Path.GetFileNameWithoutExtension(newPath);
                            RenameFolderWithoutWatchers(temp, newPath);
                            _logger.WriteLine(Severity.Warning, "Force right naming convention for new folder and proceed further");
                        }
                    }
                    else if (oldAcountId != newAccountId)
                    {
                        _logger.WriteLine(Severity.Warning, "New folder name is the same, but suffix is modified. Reverting rename...");
                        skip = RenameFolderWithoutWatchers(newPath, oldPath);
                    }
                }

            }


            return skip;
        }

        private static bool IsStandardFileName(string oldFileName)
        {
            var standardNames = new List<string>
            {
                CommonResource.NewTextDocument,
                CommonResource.NewMicrosoftExcelWorksheet,
                CommonResource.NewMicrosoftPowerPointPresentation,
                CommonResource.NewMicrosoftPublisherDocument,
                CommonResource.NewMicrosoftAccessDatabase,
                CommonResource.NewMicrosoftWordDocument,
                CommonResource.NewBitmapImage,
                CommonResource.NewJournalDocument
            };
            return standardNames.Any(oldFileName.Contains);
        }

        /// <summary>
        /// Watchers are disposed during the move so the move raises no events, then rebuilt in
        /// finally whether or not it succeeded.
        /// </summary>
        public bool RenameFileWithoutWatchers(string sourcePath, string destinationPath)
        {
            try
            {
                DisableWatchers(true);
                File.Move(sourcePath, destinationPath);
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex,
                                string.Format("Failed to rename file '{0}' to its original name '{1}'", sourcePath, destinationPath));
                return false;
            }
            finally
            {
                EnableWatchers();
            }
        }

        public bool RenameFolderWithoutWatchers(string sourcePath, string destinationPath)
        {
            return RenameFolderWithoutWatchers(sourcePath, destinationPath, true);
        }

        /// <summary>
        /// An in-use (IOException) failure is shown to the user only when isSuppressBusyFolderError
        /// is false. Other failures are always shown.
        /// </summary>
        public bool RenameFolderWithoutWatchers(string sourcePath, string destinationPath, bool isSuppressBusyFolderError)
        {
            try
            {
                DisableWatchers(true);
                Directory.Move(sourcePath, destinationPath);

                return true;
            }
            catch (IOException ex)
            {
                _logger.LogException(ex,
                                string.Format(
                                    "Failed to rename folder '{0}' to '{1}' because it is in use by another process",
                                    sourcePath, destinationPath));
                string message = string.Format(CommonResource.FolderInUseCanntRename, sourcePath);
                if (!isSuppressBusyFolderError)
                {
                    _renameFailed?.Invoke(message);
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, string.Format("Failed to rename folder '{0}' to its original name '{1}'", sourcePath, destinationPath));
                string message = string.Format(CommonResource.SuffixRenameFailed, sourcePath);
                _renameFailed?.Invoke(message);
                return false;
            }
            finally
            {
                EnableWatchers();
            }
        }

        /// <summary>
        /// Delete errors are swallowed. The watchers are always re-enabled afterwards.
        /// </summary>
        public void DeleteFileWithoutWatchers(string path)
        {
            DisableWatchers(true);
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
            EnableWatchers();
        }

        private bool DirectoryOrFileExists(string path, string logMessage)
        {
            if (!Directory.Exists(path) && !File.Exists(path))
            {
                _logger.WriteLine(Severity.Warning, logMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts a cycle only when something was queued, no cycle is running and there is work to
        /// do.
        /// </summary>
        private void AddtoCreateQueueFromFileWatcher(string nm, string path)
        {
            var readytoSync = AddtoCreateQueue(nm, path, CancellationToken.None);

            if (readytoSync && (!Syncing && WorkToDo))
            {
                Syncing = true;
                _syncStarted?.Invoke();
            }
        }

        /// <summary>
        /// Only paths that are not yet tracked and lie in an auto sync folder are queued. Already
        /// tracked paths return false.
        /// </summary>
        private bool AddtoCreateQueue(string nm, string path, CancellationToken cancellationToken)
        {
            _logger.WriteLine(Severity.Verbose, "AddtoCreateQueue instead of Rename - old file was temp");
            var temppath = _syncConfig.GetRevInfoStylePath(path);
            if (!IsAutoSyncFolder(temppath, null) && !_fileInfoRepository.Contains(temppath, true))
            {
                return false;
            }

            if (!_fileInfoRepository.Contains(temppath, true))
            {
                _logger.WriteLine(Severity.Verbose, "AddtoCreateQueue queuing Create: " + path + " :" + nm + " :");
                _actionQueueManager.TryToEnqueueItem(QueueAction.Create, nm, path, null, null, cancellationToken);
                return true;
            }


            _logger.WriteLine(Severity.Verbose, "AddtoCreateQueue NOT Queueing Create Allready in REVS: " + path + " :" + nm + " :");
            return false;
        }

        protected bool ContainsNewContent(string name)
        {
            var result = false;
            if (name.Contains(L10N.StringRepository.Resources.Common.CommonResource.FolderName))
            {
                _logger.WriteLine(Severity.Verbose, "Ignoring Create: New folder");
                result = true;
            }
            else if (IsStandardFileName(name))
            {
                _logger.WriteLine(Severity.Verbose, "Ignoring Create: Standard file name for new Office docs");
                result = true;
            }
            return result;
        }

        private void EnqueueActionItemAndFireEvent(QueueAction action, string name, string fullPath, string oldName = null,
            string oldFullPath = null)
        {
            _actionQueueManager.TryToEnqueueItem(action, name, fullPath, oldName, oldFullPath, CancellationToken.None);
            if (!Syncing && WorkToDo)
            {
                Syncing = true;
                _syncStarted?.Invoke();
            }
        }

        /// <summary>
        /// A missing path counts as locked and a directory as unlocked. A file is locked if an
        /// exclusive read-write open fails with an IOException. Other exceptions report it as
        /// unlocked.
        /// </summary>
        public static bool IsFileLocked(string filename)
        {
            bool Locked = false;
            try
            {
                if (!System.IO.Directory.Exists(filename))
                {
                    if (System.IO.File.Exists(filename))
                    {
                        System.IO.FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                        fs.Close();
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (System.IO.IOException)
            {
                Locked = true;
            }
            catch { }
            return Locked;
        }

        #region IDisposable Members

        /// <summary>
        /// The finalizer blocks on the queue stop, clears the sync registry key and closes the
        /// registry handles.
        /// </summary>
        ~SyncEngine()
        {
            if (_actionQueueManager != null)
            {
                _actionQueueManager.Stop().Wait();
            }

            if (_syncConfig != null)
            {
                Shell32.DisableSyncRegKey(_syncConfig.SyncLocation);
            }
            if (_updatingKey != null)
            {
                _updatingKey.Close();
            }

            if (_syncKey != null)
            {
                _syncKey.Close();
            }

            DisableWatchers();
        }

        #endregion

        #region FileSystemWatcher Event Handler

        /// <summary>
        /// Does nothing if the watchers are already enabled, so handlers are never attached twice.
        /// A watcher kept from a non-disposing disable is pointed back at the sync location.
        /// </summary>
        public void EnableWatchers()
        {
            if (!_watchersEnabled)
            {
                try
                {
                    if (_syncFolderWatcher == null)
                    {
                        Action<string, Severity> action;
                        action = (message, severity) => _logger.WriteLine(severity, message);
                        _syncFolderWatcher = new FileSystemWatcherWrapper(_syncConfig.SyncLocation, null, action, _foldersToSync, _syncConfig);

                    }
                    else
                    {
                        _syncFolderWatcher.Path = _syncConfig.SyncLocation;
                    }

                    _syncFolderWatcher.Created += OnFileSystemWatcherCreated;
                    _syncFolderWatcher.Renamed += OnFileSystemWatcherRenamed;
                    _syncFolderWatcher.Changed += OnFileSystemWatcherChanged;
                    _syncFolderWatcher.Deleted += OnFileSystemWatcherDeleted;
                    _syncFolderWatcher.Error += OnFileSystemWatcherError;
                    _watchersEnabled = true;
                     _logger.WriteLine(Severity.Verbose, "File system watcher ENABLED");
                }
                catch (Exception ex)
                {
                    // KW-Drives, error message is not showing on the event viewer during network drive disconnected.
                    _logger.LogException(ex, "");
                }
            }
        }

#if OLDER_COPY
        /// <summary>
        /// Delete events are dropped for non-folder paths that are not a supported type, not an
        /// Office temp file and not an anti-fraud file. For a path that is already queued, only a
        /// pending Delete is changed.
        /// </summary>
        private async void OnFileSystemWatcherDeleted(FileSystemEventArgs e)
        {
            _logger.WriteLine(Severity.Verbose, String.Format("File Deleted Found {0}", e.FullPath));

            // Waits at most 5000 ms while a create of the same path is still running, checking
            // every PollTime ms. With a PollTime of 500 that is 10 checks. When PollTime is larger
            // than 5000 the integer division gives 0 and there is no wait at all.
            int delay = 5000;
            int sleep = delay/FileSystemWatcherConstants.PollTime;

            //Check for KW Create in progress, if so wait till it is done.
            while (sleep != 0 && FileCreateInProgress(e.FullPath))
            {
                //Check if Event has been cancelled
                if (_syncFolderWatcher.CancelToken.IsCancellationRequested) return;
                Thread.Sleep(FileSystemWatcherConstants.PollTime);
                sleep--;
            }

            //0. Unsynced file or folder moved & renamed to recyclebin -> No need to worry as _fileInfoRepository.SyncFolder() will ignore file/folder
            //1. Synced file or folder moved to recyclebin => _fileInfoRepository.Set_DeletedDuringUnsyncableState_InFolder handles system's protected files
            //2. Unsynced file or folder moved to recyclebin -> No need to worry as _fileInfoRepository.SyncFolder() will ignore file/folder

            // KWDrive - Need to be handled when system protected files are found
            // Temp office files are treated as supported file types here.
            if (!Directory.Exists(e.FullPath) && (!IoFileOps.IsSupportedFileType(e.FullPath) &&
                                                  !IoFileOps.IsMsOfficeTempFile(e.FullPath) &&
                                                  !e.FullPath.Contains(_syncConfig.AntiFraudExtention)))
            {
                return;
            }



            //Complex Deletion Bug - DELETE OPERATIONS HAS TO BE WITH FULLPATH
            var queueItem = _actionQueueManager.FindQueueItem(e.FullPath);
            // A queued Delete for a path that still gets a delete event turns into a folder create
            // when the path is a directory, or into a checksum computation otherwise. Any other
            // queued action is left as it is.
            if (queueItem != null)
            {
                //[WorkFlowV2] MD5: New file is not getting checksuem properly for renaming scenario
                if (queueItem.ActionType == QueueAction.Delete)
                {
                    QueueAction actionType;
                    if (Directory.Exists(e.FullPath))
                    {
                        actionType = QueueAction.CreateFolder;
                    }
                    else
                    {
                        actionType = QueueAction.MD5Compute;
                    }

                    queueItem.ActionType = actionType;
                }
                return;
            }

            // Whenever you attempt to insert into the ActionQueue, its corresponding ActionFileInfoContainer should
            // exist in the _fileInfoRepository. The ActionFileInfoContainer is prepopulated whenever you create a new FileInfoItem
            // in the following method: InitializeFolderForActionItem. So we need to call that first to make sure the ActionFileInfoContainer exist

            DisableWatchers(false);
            if (CancelDelete(e.FullPath))
            {
                RevInfo revInfo = _fileInfoRepository.GetRevInfo(e.FullPath);
                // Only an entry marked temporarily unavailable is queued again as a Create after
                // its delete is cancelled.
                if (revInfo != null && revInfo.IsTemporarilyUnavailable)
                {
                    EnqueueActionItemAndFireEvent(QueueAction.Create, e.Name, e.FullPath, null, null);
                }
            }
            EnableWatchers();
            return;
        }
#endif

        /// <summary>
        /// With isDisposeNeeded false the handlers are detached but the watcher object is kept.
        /// EnableWatchers then only reattaches the handlers.
        /// </summary>
        public void DisableWatchers(bool isDisposeNeeded = true)
        {
            if (_watchersEnabled)
            {
                try
                {
                    if (_syncFolderWatcher != null)
                    {
                        _syncFolderWatcher.Created -= OnFileSystemWatcherCreated;
                        _syncFolderWatcher.Renamed -= OnFileSystemWatcherRenamed;
                        _syncFolderWatcher.Changed -= OnFileSystemWatcherChanged;
                        _syncFolderWatcher.Deleted -= OnFileSystemWatcherDeleted;
                        _syncFolderWatcher.Error -= OnFileSystemWatcherError;
                        if (isDisposeNeeded)
                        {
                            _syncFolderWatcher.Dispose();
                            _syncFolderWatcher = null;
                        }
                    }

                    _watchersEnabled = false;
                    _logger.WriteLine(Severity.Verbose, "File system watcher DISABLED");
                }
                catch (Exception ex)
                {
                    // KW-Drives, error message is not showing on the event viewer during network drive disconnected.
                    _logger.LogException(ex, "");
                }
            }
        }

        private void OnFileSystemWatcherError(object sender, ErrorEventArgs e)
        {
            _logger.LogException(e.GetException(), "FileSystemWatcher Exception: ");
        }

        #endregion

        #region IActionQueue Members
#if OLDER_COPY
        public async Task ResolveConflict(ConflictQueueItem conflictQueueItem, CancellationToken cancellationToken)
        {
            #region Enter in to conflict Queue without worrying of the type - Handling of conflict will happen the same way as FSQ
            await InvokeAsync(
                  () =>
                  {
                      _actionQueueManager.ResolveConflict(conflictQueueItem.FullPath, cancellationToken);
                  });
            #endregion

            // A cycle starts only if none is running and there is queued work.
            if (Syncing || !WorkToDo)
            {
                return;
            }

            Syncing = true;

            _syncStarted();
        }
#endif

        public void ClearConflicts()
        {
            _actionQueueManager.ClearConflicts();
        }

        public void CreateAndStartSyncFolderWatcher()
        {
            // Nothing is watched until a sync location exists and auth is present. Watchers are
            // disposed before the shell keys and shortcut are written, then rebuilt.
            if (string.IsNullOrWhiteSpace(_syncConfig.SyncLocation) || !Directory.Exists(_syncConfig.SyncLocation) || string.IsNullOrEmpty(_syncConfig.Auth))
            {
                return;
            }
            DisableWatchers(true);

            Shell32.SetIconRegKeys(_syncConfig.SyncLocation);

            // Create link
            CreateShortcut(_syncConfig.SyncLocation);

            EnableWatchers();
        }

        public void CreateShortcut(string folder)
        {
            // Windows 10
            if (Environment.OSVersion.Version.Major >= 10)
            {
                // Registers the sync folder as a pinned shell namespace item under this CLSID,
                // with the instance pointing at TargetFolderPath.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Classes\\CLSID\\{5F0DAA8A-B7E2-47C7-8A40-47D03DC8B005}", true)
                               ?? Registry.CurrentUser.CreateSubKey("SOFTWARE\\Classes\\CLSID\\{5F0DAA8A-B7E2-47C7-8A40-47D03DC8B005}");
                if (key != null)
                {
                    key.SetValue("", "bridafen");
                    key.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                    key.SetValue("SortOrderIndex", 66, RegistryValueKind.DWord);

                    var subKey = key.OpenSubKey("DefaultIcon", true)
                                 ?? key.CreateSubKey("DefaultIcon");
                    if (subKey != null)
                    {
                        subKey.SetValue("", Path.Combine(IoUtils.GetParentDirectoryPath(Assembly.GetExecutingAssembly().Location), "syncit.exe"));
                    }

                    subKey = key.OpenSubKey("InProcServer32", true)
                             ?? key.CreateSubKey("InProcServer32");
                    if (subKey != null)
                    {
                        // The doubled percent signs are written as they stand in a plain string
                        // value, not an expandable one.
                        subKey.SetValue("", "%%systemroot%%\\system32\\shell32.dll");
                    }

                    subKey = key.OpenSubKey("Instance", true)
                             ?? key.CreateSubKey("Instance");
                    if (subKey != null)
                    {
                        subKey.SetValue("CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}");
                    }

                    subKey = key.OpenSubKey("Instance\\InitPropertyBag", true)
                             ?? key.CreateSubKey("Instance\\InitPropertyBag");
                    if (subKey != null)
                    {
                        subKey.SetValue("Attributes", 17, RegistryValueKind.DWord);
                        subKey.SetValue("TargetFolderPath", folder);
                    }

                    subKey = key.OpenSubKey("ShellFolder", true)
                             ?? key.CreateSubKey("ShellFolder");
                    if (subKey != null)
                    {
                        subKey.SetValue("Attributes", -260046771, RegistryValueKind.DWord);
                        subKey.SetValue("FolderValueFlags", 40, RegistryValueKind.DWord);
                    }
                }

                key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\HideDesktopIcons\\NewStartPanel", true)
                      ?? Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\HideDesktopIcons\\NewStartPanel");
                if (key != null)
                {
                    // A value of 1 here hides the namespace item from the desktop, so it shows
                    // only in the Explorer navigation pane.
                    key.SetValue("{5F0DAA8A-B7E2-47C7-8A40-47D03DC8B005}", 1, RegistryValueKind.DWord);
                }

                // Windows 10 build 14352 Changes
                key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{5F0DAA8A-B7E2-47C7-8A40-47D03DC8B005}", true)
                      ?? Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{5F0DAA8A-B7E2-47C7-8A40-47D03DC8B005}");
                if (key != null)
                {
                    key.SetValue("", "bridafen");
                }

                _logger.WriteLine(Severity.Verbose, "Version >= 10, link created");
            }
            else
            {
                // Windows 7/8
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    // Goes two levels up from roaming AppData to the user profile, then uses its
                    // Links folder. Any existing link is deleted first so Save writes a fresh one.
                    string parentFolder = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
                    string links = Directory.GetParent(parentFolder).ToString();
                    if (!String.IsNullOrEmpty(links))
                    {
                        try
                        {
                            links = Path.Combine(links, "Links", "bridafen.lnk");

                            if (File.Exists(links))
                            {
                                File.Delete(links);
                            }
                            using (ShellLink shellLink = new ShellLink())
                            {
                                shellLink.Target = folder;
                                shellLink.WorkingDirectory = folder;
                                shellLink.Description = _syncConfig.ProductFolder;
                                shellLink.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;
                                shellLink.IconPath = Path.Combine(IoUtils.GetParentDirectoryPath(Assembly.GetExecutingAssembly().Location), "syncit.exe");
                                shellLink.Save(links);
                            }

                            _logger.WriteLine(Severity.Verbose, "Version >= 6, link created");
                        }
                        catch (Exception ex)
                        {
                            _logger.WriteLine(Severity.Verbose, "Can't create bridafen.lnk: " + ex.Message);
                        }
                    }
                }
            }
        }

        public async Task StartSync()
        {
            _logger.WriteLine(Severity.Verbose, "RECV SyncEngine.StartSync");
            try
            {
                CreateAndStartSyncFolderWatcher();
                await Start();
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

#if OLDER_COPY
        public async Task Stop(StopSyncReason reason)
        {
            // The later stop messages are logged whether or not a cycle was running. Only the
            // Syncing branch waits for a stop.
            _logger.WriteLine(Severity.Verbose, "!! Stop SyncEngine? 1: syncCompleted " + SyncNotDone.UnionDelegates());
            _logger.WriteLine(Severity.Verbose, "Stop SyncEngine? a ok: syncCompleted " + SyncNotDone.UnionDelegates());
            if (Syncing)
            {
                _logger.WriteLine(Severity.Verbose, "!! Stop Requested - Syncing");
                // Important to have HardStop first, since Stop waits for an event on Syncing able to be performed.
                base.SwitchToHardstop();
                _logger.WriteLine(Severity.Verbose, "Stop Syncengine.StopRequested");
                await base.Stop(SyncNotDone);
                _logger.WriteLine(Severity.Verbose, "Stop SyncEngine? b waited: syncCompleted " + SyncNotDone.UnionDelegates());

                // A user stop or a change of sync folder throws away queued actions. After a
                // network loss they stay queued, so the next cycle can resume them.
                switch (reason)
                {
                    case StopSyncReason.UserStoppedSync:
                        _actionQueueManager.Clear();
                        break;
                    case StopSyncReason.NoNetwork:
                        break;
                    case StopSyncReason.ChangeOfFolder:
                        _actionQueueManager.Clear();
                        break;
                }
            }

            _logger.WriteLine(Severity.Verbose, "Stop SyncEngine? 2 unhook ok: syncCompleted " + SyncNotDone.UnionDelegates());
            _logger.WriteLine(Severity.Verbose, "Stop SyncEngine? 3: syncCompleted " + SyncNotDone.UnionDelegates());
            _logger.WriteLine(Severity.Verbose, "Stop SyncEngine? ok offa HardStop: syncCompleted " + SyncNotDone.UnionDelegates());
            _logger.WriteLine(Severity.Verbose, "Return RevInfoContainer.EnqueueAction");                
            _logger.WriteLine(Severity.Verbose, "Don't wait for SyncEngine.Syncing == false");
            _logger.WriteLine(Severity.Verbose, "RETURN SyncEngine.Stop");
        }

        private async Task Sync(CancellationToken cancellationToken)
        {
            _logger.WriteLine(Severity.Verbose, "RECV SyncEngine.Sync");
            _logger.WriteLine(Severity.Verbose, "START SyncEngine.Sync");
            bool flag = false;

            var nextCacheSave = DateTime.Now.AddSeconds(_syncConfig.CacheSaveInterval);
            var nextPollTime = SetNextPollTime();
            #region WorkFlowV2 - Sync will happen only with Local Repository and Nothing else. => FileInfo Comparison is not there.
            DisableWatchers(false);
            #endregion
            // Watchers stay detached (not disposed) for the whole cycle so the engine's own file
            // operations raise no events; the last callback re-enables them once the cycle ends.
            // Local changes made during a cycle reach the repository only through the next cycle's
            // scan, not through events.
            base.Sync(
                cancellationToken,
                async cToken =>
                await SyncFolder(cToken)
                 ,
                // As long as we need the webclient, return true here
                () => true
                 ,
                    // Called when successful
                    async () =>
                    {

                        _logger.WriteLine(Severity.Verbose, "Cycle of sync complete");

                        if (!cancellationToken.IsCancellationRequested && DateTime.Now >= nextCacheSave)
                        {
                            nextCacheSave = await SaveCache(nextCacheSave);
                            _logger.WriteLine(Severity.Verbose, "Saving Cache");
                        }
                        // Polling takes priority over queued work: once the poll deadline has
                        // passed, the next cycle starts and the deadline moves forward, which also
                        // grows the interval when adaptive polling is on.
                        if (!cancellationToken.IsCancellationRequested && ((DateTime.Now - nextPollTime).TotalMilliseconds > 1))
                        {
                            nextPollTime = SetNextPollTime();
                            _syncStarted(); // loop!
                            _logger.WriteLine(Severity.Verbose, "SyncCompleted and nextPollTime < DateTime.Now");
                        }
                        else if (WorkToDo && !cancellationToken.IsCancellationRequested && !flag)
                        {
                            _syncStarted(); // loop!
                            _logger.WriteLine(Severity.Verbose, "SyncCompleted and WorkToDo && !cancellationToken.IsCancellationRequested");
                        }
                        _logger.WriteLine(Severity.Verbose, "END SyncEngine.Sync");
                        _logger.WriteLine(Severity.Verbose, "FEEDBACK SyncEngine.Sync");
                        _logger.WriteLine(Severity.Verbose, "FINISHED SyncEngine.Sync");
                    },
                    async () => {
                        EnableWatchers();
                    }
                    );
        }

        protected async Task<DateTime> SaveCache(DateTime nextCacheSave)
        {
            _logger.WriteLine(Severity.Verbose, "SaveCache found lock --  saved ETag name?");
            _logger.WriteLine(Severity.Verbose, "Sync runs the saveCache and also saved the ETag");
            _syncConfig.Save();
            _fileInfoRepository.Save();
            nextCacheSave = DateTime.Now.AddSeconds(_syncConfig.CacheSaveInterval);
            _logger.WriteLine(Severity.Verbose, "SaveCache: ");
            return nextCacheSave;
        }
#endif

        #region Sync support
        /// <summary>
        /// Folders are never listed. Each reason is added or removed on its own. A quarantined file
        /// always fires _fileTemporarilyUnavailableOnServer, and a "locked" file that cannot be
        /// uploaded does too. The other reasons fire it only when raiseEvent is true.
        /// </summary>
        internal void AddOrRemoveFromNotSyncableList(RevInfo revInfo, bool raiseEvent = false)
        {
            if (revInfo.IsFolder) { return; }
            if (revInfo.Quarantined)
            {
                NotSyncableFiles.AddOrUpdate(ReasonNotToSync.Quarantine, revInfo.Path);
                _fileTemporarilyUnavailableOnServer?.Invoke(revInfo);
            }
            else
            {
                NotSyncableFiles.Remove(ReasonNotToSync.Quarantine, revInfo.Path);
            }

            if (revInfo.AwaitingForMd5FromServer)
            {
                NotSyncableFiles.AddOrUpdate(ReasonNotToSync.AwaitingMD5FromServer, revInfo.Path);
                if (raiseEvent)
                {
                    _fileTemporarilyUnavailableOnServer?.Invoke(revInfo);
                }
            }
            else
            {
                NotSyncableFiles.Remove(ReasonNotToSync.AwaitingMD5FromServer, revInfo.Path);
            }

            if (!revInfo.IsAllowed)
            {
                NotSyncableFiles.AddOrUpdate(ReasonNotToSync.DoesnotAllowUpload, revInfo.Path);
                if (String.Equals(revInfo.TemporarilyUnavailableState, "locked"))
                {
                    _fileTemporarilyUnavailableOnServer?.Invoke(revInfo);
                }
                else if (raiseEvent)
                {
                    _fileTemporarilyUnavailableOnServer?.Invoke(revInfo);
                }
            }
            else
            {
                NotSyncableFiles.Remove(ReasonNotToSync.DoesnotAllowUpload, revInfo.Path);
            }
        }



        private DateTime SetNextPollTime()
        {
            if (_adaptivePollingState)
            {
                // Adaptive polling multiplies the interval by PollIncreaseRate each cycle. With
                // 1.0 min and a rate of 1.5 the next values are 1.5 and 2.25 minutes. Once the
                // interval goes above PollIntervalMax, or if it is almost zero, it falls back to
                // DefaultPollInterval and the growth starts again.
                if (_syncConfig.PollInterval < 0.01 || _syncConfig.PollInterval > _syncConfig.PollIntervalMax)
                {
                    _syncConfig.PollInterval = _syncConfig.DefaultPollInterval;
                }
                else if (_syncConfig.PollInterval <= _syncConfig.PollIntervalMax)
                {
                    _syncConfig.PollInterval = (_syncConfig.PollInterval * _syncConfig.PollIncreaseRate);
                }
            }
            else
            {
                _syncConfig.PollInterval = _syncConfig.DefaultPollInterval;
            }
            // With auto sync on, the interval is capped at thirty times AutoSyncSchedulePoll. A
            // schedule value of 2 caps it at 60 minutes. A failure while reading the settings
            // falls back to the default interval.
            if (_syncConfig.AutoSync)
            {
                try
                {
                    var maxForAutosync = _syncConfig.AutoSyncSchedulePoll * 30d;
                    if (_syncConfig.PollInterval > maxForAutosync)
                    {
                        _syncConfig.PollInterval = maxForAutosync;
                    }
                }
                catch
                {
                    _syncConfig.PollInterval = _syncConfig.DefaultPollInterval;
                }
            }

            // The first call after start uses the configured interval, or the default when
            // adaptive polling is off. Every later call grows it from there.
            _adaptivePollingState = true;
            _logger.WriteLine(Severity.Warning, "Next polling interval: " + _syncConfig.PollInterval * 60 + " s.");
            // PollInterval is in minutes. A value of 2.25 gives a deadline 135 seconds from now.
            return DateTime.Now.AddSeconds(_syncConfig.PollInterval * 60);
        }
        #endregion

        public async Task SyncNow()
        {
            try
            {
                // Setting this flag to true makes DisableWatchers, inside
                // CreateAndStartSyncFolderWatcher, go through its unhook-and-dispose path, so the
                // watcher is rebuilt even when the flag had been false.
                _watchersEnabled = true;
                CreateAndStartSyncFolderWatcher();

                await SyncNowThread(CancellationTokenSource?.Token ?? CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "");
                throw;
            }
        }

        public void ClearFsqQueue()
        {
            _actionQueueManager.Clear();
            _actionQueueManager.ClearConflicts();
        }

        #endregion
    }
}
