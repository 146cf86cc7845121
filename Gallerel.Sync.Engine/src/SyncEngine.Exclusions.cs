using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Collections.Generic;
using Gallerel.Sync.Common;
using Gallerel.L10N.StringRepository;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Gallerel.Sync.Engine
{
    /// <summary>
    /// Sync Engine Class
    /// </summary>
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        #region Events

        /// <summary>
        /// EventPath is renamed because of invalid characters.
        /// <args>path</args>
        /// </summary>
        public event Action<string, string, char[]> RenamedFolderOnServerWithInvalidCharacters
        {
            add { _renamedFolderOnServerWithInvalidCharacters += value; }
            remove { _renamedFolderOnServerWithInvalidCharacters -= value; }
        }

        /// <summary>
        /// EventPath is renammed because of invalid trailing character.
        /// <args>path_with_actual_name and the invalid trim character</args>
        /// </summary>
        public event Action<string, string, char> RenamedFolderOnServerWithInvalidTrailingCharacter
        {
            add { _renamedFolderOnServerWithInvalidTrailingCharacter += value; }
            remove { _renamedFolderOnServerWithInvalidTrailingCharacter -= value; }
        }

        /// <summary>
        /// Notification that a rename on the server has failed.
        /// </summary>
        public event Action<RenameFailed> RenameOnServerFailed
        {
            add { _renameOnServerFailed += value; }
            remove { _renameOnServerFailed -= value; }
        }

        /// <summary>
        /// Notification that a delete on the server has failed.
        /// </summary>
        public event Action<DeleteFailed> DeleteOnServerFailed
        {
            add { _deleteOnServerFailed += value; }
            remove { _deleteOnServerFailed -= value; }
        }

        /// <summary>
        /// Notification that uploading has started for a file or a folder.
        /// <args>path_of_file_being_uploaded</args>
        /// </summary>
        public event Action<string> Uploading
        {
            add { _uploading += value; }
            remove { _uploading -= value; }
        }

        /// <summary>
        /// Notification that downloading of a new file has started.
        /// </summary>
        public event Action<string> DownloadingNewFile
        {
            add { _downloadingNewFile += value; }
            remove { _downloadingNewFile -= value; }
        }

        /// <summary>
        /// Notification that downloading of a file is to replace another downloaded file.
        /// Differs from DownloadingNewFile in that t he caller need not release any resources.
        /// </summary>
        public event Action<string> DownloadingUpdate
        {
            add { _downloadingUpdate += value; }
            remove { _downloadingUpdate -= value; }
        }

        /// <summary>
        /// Notification that a server file or folder was renamed.
        /// </summary>
        public event Action<string, string, string> RenamingServerFolder
        {
            add { _renamingServerFolder += value; }
            remove { _renamingServerFolder -= value; }
        }

        /// <summary>
        /// Notification that a server file or folder was renamed and the name did not get changed.
        /// </summary>
        public event Action<string, string, string> RenamingServerFile
        {
            add { _renamingServerFile += value; }
            remove { _renamingServerFile -= value; }
        }

        /// <summary>
        /// Notification that a server file or folder was renamed.
        /// </summary>
        public event Action<string, string> RenamingClientFolder
        {
            add { _renamingClientFolder += value; }
            remove { _renamingClientFolder -= value; }
        }

        /// <summary>
        /// Notification that a server file or folder was renamed and the name did not get changed.
        /// </summary>
        public event Action<string, string> RenamingClientFile
        {
            add { _renamingClientFile += value; }
            remove { _renamingClientFile -= value; }
        }

        /// <summary>
        /// Notification that send file(s) has started.
        /// </summary>
        public event Action<string> FilesAdddedToSend
        {
            add { _filesAdddedToSend += value; }
            remove { _filesAdddedToSend -= value; }
        }

        /// <summary>
        /// Notification that a delete on server is completed.
        /// </summary>
        public event Action<string> DeleteOnServerCompleted
        {
            add { _deleteOnServerCompleted += value; }
            remove { _deleteOnServerCompleted -= value; }
        }

        /// <summary>
        /// Notification that a delete on client is completed.
        /// </summary>
        public event Action<string> DeleteOnClientCompleted
        {
            add { _deleteOnClientCompleted += value; }
            remove { _deleteOnClientCompleted -= value; }
        }

        /// <summary>
        /// Notification that a download is completed.
        /// </summary>
        public event Action<string> DownloadCompleted
        {
            add { _downloadCompleted += value; }
            remove { _downloadCompleted -= value; }
        }

        /// <summary>
        /// Notification that a download has failed.
        /// </summary>
        public event Action<string> DownloadFailed
        {
            add { _downloadFailed += value; }
            remove { _downloadFailed -= value; }
        }

        /// <summary>
        /// Notification that a download has been canceled.
        /// </summary>
        public event Action<string> DownloadCanceled
        {
            add { _downloadCanceled += value; }
            remove { _downloadCanceled -= value; }
        }

        public event Action<string> ServerFileUpdated
        {
            add { _serverFileUpdated += value; }
            remove { _serverFileUpdated -= value; }
        }

        public event Action<string> ServerFileUploaded
        {
            add { _serverFileUploaded += value; }
            remove { _serverFileUploaded -= value; }
        }
        #endregion

        #region Properties

        #region TimeStamp / icon Logic
        /// <summary>
        /// Checks if a file to be synced or not
        /// if a file in sync location and not synced , do not sync it
        /// </summary>
        /// <param name="fullpath">complete path of the file</param>
        /// <returns>Boolean</returns>
        public bool NotSyncedIcon(string fullpath)
        {
            var revInfoStylePath = _syncConfig.GetRevInfoStylePath(fullpath);
            if (!_serverFacade.ConnectedToServerAndAuthorized)
                return false;

            if (string.IsNullOrEmpty(_syncConfig.SyncLocation) || !fullpath.StartsWith(_syncConfig.SyncLocation))
                return false;

            if (fullpath.Equals(_syncConfig.SyncLocation))
                return false;

            if (NotSyncableFiles.Contains(fullpath))
                return false;

            if (IsExcluded(fullpath, false, null))
                return false;

            if (_fileInfoRepository.Contains(revInfoStylePath))
                if (_fileInfoRepository.LockedByOtherUser(revInfoStylePath, _syncConfig.User) ||
                    (_fileInfoRepository.GetDeleteConflicts(revInfoStylePath) >= MaxDeleteConflict))
                    return false;

            if (File.Exists(fullpath))
            {
                if (_fileInfoRepository.Contains(revInfoStylePath))
                {
                    var revInfo = _fileInfoRepository.GetRevInfo(revInfoStylePath);
                    var fileInfo = new FileInfo(fullpath);
                    if (revInfo.LocalWriteTime != fileInfo.LastWriteTime)
                        return true;
                    return false;
                }
                var parentPath = IoUtils.GetParentDirectoryPath(revInfoStylePath);
                var isPresent = _fileInfoRepository.Contains(parentPath);
                return (isPresent == false);
            }
            if (Directory.Exists(fullpath))
            {
                if (!_fileInfoRepository.Contains(revInfoStylePath))
                    return true;
                if(_fileInfoRepository.ContainsUnsyncItems(revInfoStylePath))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if a file to be syncedor not
        /// if a file in non syncable list  or part of a folder that is to be sync then show that it is synced
        /// </summary>
        /// <param name="fullpath">complete path of the file</param>
        /// <returns>Boolean</returns>
        public bool NonAutoSyncSyncedIcon(string fullpath)
        {
            var revInfoStylePath = _syncConfig.GetRevInfoStylePath(fullpath);
            if (!_serverFacade.ConnectedToServerAndAuthorized)
                return false;

            if (string.IsNullOrEmpty(_syncConfig.SyncLocation) || !fullpath.StartsWith(_syncConfig.SyncLocation))
                return false;

            if (IsAutoSyncFolder(fullpath, null))
                return false;

            if (_actionQueueManager.IsInQueue(fullpath) || (_actionQueueManager.CurrentItemPath == fullpath))
                return false;

            if (NotSyncableFiles.Contains(fullpath))
                return false;

            if (IsExcluded(fullpath, false, null))
                return false;

            if (_fileInfoRepository.Contains(revInfoStylePath))
            {
                var locked = _fileInfoRepository.LockedByOtherUser(revInfoStylePath, _syncConfig.User);
                var deleteConflict = _fileInfoRepository.GetDeleteConflicts(revInfoStylePath);
                return !locked && (deleteConflict < MaxDeleteConflict);
            }
            if (!File.Exists(fullpath) && Directory.Exists(fullpath))
            {
                if (_fileInfoRepository.Contains(revInfoStylePath) == false)
                    return false;
                if (_fileInfoRepository.ContainsUnsyncItems(revInfoStylePath) == true)
                    return false;
            }
            if (File.Exists(fullpath))
            {
                var parentPath = IoUtils.GetParentDirectoryPath(revInfoStylePath);
                if (_fileInfoRepository.Contains(parentPath))
                    return false;
            }
            return false;
        }

        #endregion
        #endregion

        public void ResetPollInterval()
        {
            if (_adaptivePollingState)
            {
                _logger.WriteLine(Severity.Debug, "Adaptive polling: reset.");
                _adaptivePollingState = false;
                if (_nextPoll.Subtract(DateTime.Now).TotalSeconds > (_syncConfig.DefaultPollInterval * 60))
                    _nextPoll = SetNextPollTime();
            }
        }

        public bool PathHasInvalidTrimChar(bool isFolder, string path, out char disallowedChar)
        {
            disallowedChar = '\0';
            if (!isFolder)
            {
                var parentPath = "";
                int lastIndexOf = path.LastIndexOfAny(DirectorySeparatorChars);
                if (lastIndexOf != -1)
                    parentPath = path.Substring(0, lastIndexOf);
                if (string.IsNullOrWhiteSpace(parentPath))
                    return false;
                foreach (var invalidChar in _disallowedTrimCharacters)
                {
                    if (parentPath.EndsWith(invalidChar.ToString(CultureInfo.InvariantCulture)))
                    {
                        disallowedChar = invalidChar;
                        return true;
                    }
                }
            }
            var itemName = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(itemName))
                return false;
            foreach (var invalidChar in _disallowedTrimCharacters)
            {
                if (itemName.EndsWith(invalidChar.ToString(CultureInfo.InvariantCulture)))
                {
                    disallowedChar = invalidChar;
                    return true;
                }
            }
            return false;
        }

        private bool PathHasInvalidChars(string path, out string name, out char[] invalidCharsInName)
        {
            invalidCharsInName = null;
            name = path;
            if(string.IsNullOrWhiteSpace(path))
                return false;
            try
            {
                int lastIndexOf = path.LastIndexOfAny(DirectorySeparatorChars);
                if (lastIndexOf != -1)
                    name = path.Substring(lastIndexOf + 1);

                if (name.IndexOfAny(_invalidChars) < 0)
                    return false;
                var invalidList = new List<char>();
                foreach (var c in name)
                {
                    foreach (var invalidChar in _invalidChars)
                    {
                        if (c == invalidChar)
                            if (!invalidList.Contains(invalidChar))
                                invalidList.Add(invalidChar);
                    }
                }
                invalidCharsInName = invalidList.ToArray();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
            return false;
        }

        private bool IsAutoSyncFolder(string folderPath, Dictionary<string, RevInfo> revInfosFromServer = null)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                return false;
            do
            {
                var path = _syncConfig.GetRevInfoStylePath(folderPath);
                if (revInfosFromServer == null)
                {
                    var revInfo = _fileInfoRepository.GetRevInfo(path);
                    if (revInfo != null)
                        return revInfo.ContinuousSync;
                }
                else if (revInfosFromServer.ContainsKey(path))
                {
                        return revInfosFromServer[path].ContinuousSync;
                }
                folderPath = IoUtils.GetParentDirectoryPath(folderPath);
            } while (!string.IsNullOrWhiteSpace(folderPath) &&
                     !folderPath.Equals(_syncConfig.SyncLocation, StringComparison.CurrentCultureIgnoreCase));
            return false;
        }

        private bool IsExcluded(string path, bool deleted = false, Dictionary<string, RevInfo> revInfosFromServer = null)
        {
            if (path == null)
            {
                _logger.WriteLine(Severity.Error, "Excluded: path is null.");
                return true;
            }

            if (IoUtils.IsPathTooLong(path, _syncConfig.SyncLocation))
            {
                _logger.WriteLine(Severity.Error, "Excluded: path too long " + path);
                return true;
            }

            long result;
            var revInfoStylePath = _syncConfig.GetRevInfoStylePath(path);
            if (NotSyncableFiles.Contains(ReasonNotToSync.NotSyncablePath, revInfoStylePath))
                return true;

            if (NotSyncableFiles.Contains(revInfoStylePath))
            {
                if (!revInfoStylePath.Equals(_syncConfig.ProductFolder))
                    return true;
            }

            if (!revInfoStylePath.Contains(@"\") && File.Exists(path))
            {
                if(!path.EndsWith(".tmp"))
                    AddToUnsyncable(ReasonNotToSync.NotSyncableFilename, path);

                _logger.WriteLine(Severity.Error, "Not syncable: " + path);
                return true;
            }

            if (!IsInFolderToSync(revInfoStylePath, revInfosFromServer))
                return true;
            
            var isFile = File.Exists(path);
            if (isFile && (path.EndsWith(".tmp") || (long.TryParse(Path.GetFileName(path), NumberStyles.HexNumber, null, out result) && Path.GetFileName(path).Length == 8)))
            {
                _logger.WriteLine(Severity.Debug, "Excluded: ends with tmp or is a hex number " + path);
                return true;
            }
            if (deleted)
            {
                if(_fileInfoRepository.Contains(revInfoStylePath))
                    return false;
                _logger.WriteLine(Severity.Error, "Excluded: Locally Deleted item not in cache: " + path);
                return true;
            }
            if (isFile)
            {
                var file = new FileInfo(path);

                var fileAttributes = file.Attributes;
                if (fileAttributes.HasFlag(FileAttributes.Hidden) || fileAttributes.HasFlag(FileAttributes.System))
                {
                    AddToUnsyncable(ReasonNotToSync.NotSyncableHidden, path);
                    _logger.WriteLine(Severity.Debug, "Not syncable(hidden system): " + path);
                    return true;
                }

                if (Path.GetFileName(path) == "thumbs.db" || Path.GetFileName(path) == "desktop.ini")
                {
                    AddToUnsyncable(ReasonNotToSync.NotSyncableSystemfile, path);
                    _logger.WriteLine(Severity.Error, "Not syncable: system file" + path);
                    return true;
                }

                if (path.EndsWith(".lnk"))
                {
                    AddToUnsyncable(ReasonNotToSync.NeverSyncableSystemFile, path);
                    return true;
                }

                if (Path.GetFileName(path).StartsWith("~") || path.StartsWith("~"))
                {
                    if (path.EndsWith(".tmp"))
                    {
                        AddToUnsyncable(ReasonNotToSync.NotSyncableFilename, path);
                        return true;
                    }
                }
                if (Path.GetFileName(path).StartsWith("~$") || path.StartsWith("~$"))
                {
                        if (path.EndsWith(".doc") || path.EndsWith(".docx") || path.EndsWith(".xls") ||
                            path.EndsWith(".xlsx") || path.EndsWith(".ppt") || path.EndsWith(".pptx"))
                        {
                            AddToUnsyncable(ReasonNotToSync.InvalidTempFile, path);
                            return true;
                        }
                    }
                if (LockedFiles.ContainsKey(path))
                {
                    return true;
                }
            }
            return false;
        }

        private void AddToUnsyncable(ReasonNotToSync reason, string path)
        {
            if ((NotSyncableFiles.Contains(reason, path)==false))
            {
                try
                {
                    _notSyncable?.Invoke(path);
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
                NotSyncableFiles.AddOrUpdate(reason, path);
            }
        }        

        /// <summary>
        /// Checks if the name of file being processed is in the folder that is to be synced
        /// </summary>
        /// <param name="revInfo">RevInfo</param>
        /// <param name="revInfosFromServer"></param>
        /// <returns>Boolean</returns>
        private bool IsInFolderToSync(RevInfo revInfo, Dictionary<string, RevInfo> revInfosFromServer)
        {
            return (revInfo.ContinuousSync || IsInFolderToSync(revInfo.Path, revInfosFromServer));
        }

        /// <summary>
        /// Checks if the name of file being processed is in the folder that is to be synced
        /// </summary>
        /// <param name="path">Path</param>
        /// <param name="revInfosFromServer">revInfos</param>
        /// <returns>Boolean</returns>
        private bool IsInFolderToSync(string path, Dictionary<string, RevInfo> revInfosFromServer)
        {
            var isInFolderToSync = false;
            try
            {
                if (IsAutoSyncFolder(path, revInfosFromServer))
                    return true;
                var fullpath = path;
                int index = path.IndexOf(Path.DirectorySeparatorChar);
                if (index == -1)
                    index = path.IndexOf(Path.AltDirectorySeparatorChar);
                if (index != -1)
                    path = path.Substring(0, index);

                var folder = _foldersToSync.GetFolderToSync(path);
                if (folder != null)
                    isInFolderToSync = folder.Sync;
                _logger.WriteLine(Severity.Debug, string.Format("Item '{0}' IsInFolderToSync = {1}", fullpath, isInFolderToSync));
            }
            catch (Exception e)
            {
                _logger.LogException(e, string.Format("Error in the IsInFolderToSync while processing '{0}'", path));
            }
            return isInFolderToSync;
        }

        public void ClearNotSyncable()
        {
            NotSyncableFiles.Clear();
        }

        public void ClearLockedFiles()
        {
            LockedFiles.Clear();
        }

        public bool LockedFilesContains(string fullpath)
        {
            return LockedFiles.ContainsKey(fullpath);
        }
        


        /// <summary>
        /// This method checks for updates of Desktop Application from the server.
        /// </summary>
        /// <param name="calledByUser">If UIC calls this method or by a timer with in DA.</param>
#if OLDER_COPY
        public void CheckForUpdate(bool calledByUser)
        {
            if (!_syncConfig.DisableBridafenAutoUpdate)
            {
                var updateCheck = new Task(() =>
                                           {
                                               try
                                               {
                                                   if (!Directory.Exists(_syncConfig.DownloadLocation))
                                                       Directory.CreateDirectory(_syncConfig.DownloadLocation);
                                               }
                                               catch (Exception e)
                                               {
                                                   _logger.LogException(e);
                                               }

                                               var tempFilePath = IoUtils.GetTempFilePath(_syncConfig.DownloadLocation);
                                               var tempFilePathDecrypted = IoUtils.GetTempFilePath(_syncConfig.DownloadLocation);
                                               var tempFilePathDecryptedFinal = IoUtils.GetTempFilePath(_syncConfig.DownloadLocation);
                                               try
                                               {
                                                   var updateFileDir = _syncConfig.UpdateLocation;

                                                   var fileInfo = new FileInfo(tempFilePath);
                                                   var rootUriStr = _syncConfig.RootUri;
                                                   var apiUriStr = _syncConfig.ApiUri;
                                                   bool useApiV5 = false;
                                                   if ((!string.IsNullOrWhiteSpace(rootUriStr)) && (!string.IsNullOrWhiteSpace(apiUriStr)))
                                                   {
                                                       useApiV5 = true;
                                                   }
                                                   else
                                                   {
                                                       return;
                                                   }
                                                   var url = "https://" + Path.Combine(rootUriStr, apiUriStr, ConstApiV5.AuthorizedPath);

                                                   bool performanceChecking = Environment.GetEnvironmentVariable(
                                                                                "AC_ENV_PERF_LOGGING") == "true";

                                                   using (var timer =
                                                              new Stopwatch("Downloading " + url + "s", true,
                                                                            performanceChecking))
                                                   {
                                                       _logger.WriteLine(Severity.Information, "Downloading " + url);
                                                       var user = new ClientUser();
                                                       user.ReadValuesFromFile(true);
                                                       //copying user settings to download client file
                                                       var dataDownloader = new ServerFacadeHelper(_logger,
                                                                                                   user.GetClientId(),
                                                                                                   user.Token,
                                                                                                   rootUriStr, useApiV5);
                                                       var clientDetails = dataDownloader.GetClientDetails(user, true);
                                                       if (clientDetails == null)
                                                       {
                                                           _fileInfoRepository.Log(Severity.Error,
                                                                                   "Downloading Client not successful");
                                                           return;
                                                       }
                                                       if (string.IsNullOrEmpty(clientDetails.LatestVersion))
                                                       {
                                                           _fileInfoRepository.Log(Severity.Error,
                                                                                   "Downloading Client not successful, latest version is not available in fetched client details.");
                                                           return;
                                                       }

                                                       var latestVersion = clientDetails.LatestVersion;
                                                       var latestDownloadLink = clientDetails.UpdateDownloadLink;
                                                       var latestdownloadFileName = "KiteSetup";
                                                       if (string.IsNullOrEmpty(latestDownloadLink))
                                                       {
                                                           _fileInfoRepository.Log(Severity.Error,
                                                                                   "Downloading Client not successful, the latest version is not empty, but download link is not available in client details.");
                                                           return;
                                                       }
                                                       latestDownloadLink = latestDownloadLink.Replace("\\/", "/");

                                                       var latestVersionComponents = latestVersion.Split('.');

                                                       if (File.Exists(tempFilePathDecrypted))
                                                           File.Delete(tempFilePathDecrypted);

                                                       var destinationFile = "KiteSetup_";
                                                       for (var i = 0; i < latestVersionComponents.Length; i++)
                                                       {
                                                           if (i == (latestVersionComponents.Length - 1))
                                                           {
                                                               destinationFile += latestVersionComponents[i];
                                                               break;
                                                           }
                                                           destinationFile += latestVersionComponents[i] + "_";
                                                       }
                                                       var filePath = updateFileDir + Path.DirectorySeparatorChar +
                                                                      destinationFile;
                                                       /* if same installer is available; no need to download it again.*/
                                                       if (File.Exists(filePath + ".msi") || File.Exists(filePath + ".dmg"))
                                                           return;
                                                       if (!calledByUser)
                                                           Thread.Sleep(TimeSpan.FromSeconds(10));
                                                       // Sleep 10s to prevent download update from loading auth information

                                                       var clientIdTuple = user.GetClientId();
                                                       var deviceId = "NA";
                                                       var appId = "NA";
                                                       if (!string.IsNullOrEmpty(clientIdTuple.Item1))
                                                           deviceId = clientIdTuple.Item1;
                                                       if (!string.IsNullOrEmpty(clientIdTuple.Item2))
                                                           appId = clientIdTuple.Item2;
                                                       var downloadJob = _serverFacade.ExecuteJob("download_desktop_app");
                                                       var parameters = new Dictionary<string, object>();
                                                       parameters.Add(JobArguments.MergeJobFilename, downloadJob.MergeWith.MergeFilename);
                                                       parameters.Add(JobArguments.RequestId, downloadJob.MergeWith.MergeJobRequestId);
                                                       parameters.Add(JobArguments.JobId, downloadJob.JobId);

                                                       downloadJob.Arguments = parameters;
                                                       if (_serverFacade.DownloadApp(latestDownloadLink,
                                                                                     tempFilePathDecrypted, deviceId,
                                                                                     appId, downloadJob))
                                                       {
                                                           if (_syncConfig.AuthToken == null ||
                                                               _syncConfig.AuthToken.Length == 0)
                                                           {
                                                               _fileInfoRepository.Log(Severity.Error,
                                                                                       Language.GetString("LOG_UPDATE_FAIL"));
                                                           }

                                                           // Extract IV(first 16 bytes) 
                                                           if (!ExtractIVFromAndPrependToFile(tempFilePathDecrypted,
                                                                                              tempFilePath))
                                                           {
                                                               Thread.Sleep(TimeSpan.FromSeconds(10));
                                                               return;
                                                           }
                                                           /* Deleting tempFilePathDecrypted here as its not required anymore.*/
                                                           if (File.Exists(tempFilePathDecrypted))
                                                               File.Delete(tempFilePathDecrypted);

                                                           var parameter1 = new Dictionary<string, object>();
                                                           parameter1.Add(JobArguments.MergeJobFilename,
                                                                          downloadJob.MergeWith.MergeFilename);
                                                           parameter1.Add(JobArguments.RequestId,
                                                                          downloadJob.MergeWith.MergeJobRequestId);
                                                           parameter1.Add(JobArguments.JobId, downloadJob.JobId);

                                                           downloadJob.Arguments = parameter1;
                                                           bool downloadDone = true;
                                                           if (
                                                               !_serverFacade.DecryptDataFromFile(tempFilePath,
                                                                                                  tempFilePathDecryptedFinal,
                                                                                                  _syncConfig.AuthToken,
                                                                                                  downloadJob))
                                                           {
                                                               downloadDone = false;
                                                           }
                                                           else
                                                           {
                                                               downloadDone = false;
                                                               var result = ExtractIVFromAndPrependToFile(
                                                                   tempFilePathDecryptedFinal,
                                                                   tempFilePathDecrypted);
                                                               if (result)
                                                                   downloadDone = true;
                                                               else
                                                               {
                                                                   var osType = OSType.WIN;
                                                                   if(SystemManagement.Helper.SystemManagementHelper.GetOperationSystem() != OSPlatform.WIN)
                                                                   {
                                                                       osType = OSType.MAC;
                                                                   }
                                                                   //Try DecryptFile API to get latest settings
                                                                   if (_serverFacade.DecryptDataFromFile(latestdownloadFileName, osType, tempFilePathDecrypted, _syncConfig.AuthToken, downloadJob))
                                                                       downloadDone = true;
                                                               }
                                                           }

                                                           if (downloadDone)
                                                           {
                                                               var tempUpdateFilePath = filePath +
                                                                                        (updateFileDir.EndsWith("mac") ? ".dmg" : ".msi");
                                                               try
                                                               {
                                                                   if (File.Exists(tempUpdateFilePath))
                                                                       File.Delete(tempUpdateFilePath);
                                                               }
                                                               catch (Exception e)
                                                               {
                                                                   _logger.LogException(e);
                                                               }

                                                               var tmpFileDir = _syncConfig.DownloadLocation; // desktop
                                                               var finalTempFilePath = IoUtils.GetTempFilePath(tmpFileDir);

                                                               File.Copy(
                                                                   tempFilePathDecrypted,
                                                                   finalTempFilePath, true);

                                                               try
                                                               {
                                                                   if (File.Exists(finalTempFilePath))
                                                                       File.Move(finalTempFilePath, tempUpdateFilePath);
                                                                   else
                                                                       fileInfo.MoveTo(tempUpdateFilePath);
                                                               }
                                                               catch (Exception e)
                                                               {
                                                                   if (e is IOException)
                                                                   {
                                                                       var result = MessageBox.Show(Language.GetString("ERR_MSG_OPOSITE_CLOUD_DRIVE"), Language.GetString("TOOLTIP_TITLE"),
                                                                                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                                       if (result == DialogResult.OK)
                                                                       {
                                                                           Environment.Exit(-1);
                                                                       }
                                                                   }
                                                                   else
                                                                   {
                                                                       _logger.LogException(e);
                                                                   }

                                                                   if (File.Exists(_syncConfig.StatusFilePathDestop))
                                                                   {
                                                                       var json = JObject.Parse(File.ReadAllText(_syncConfig.StatusFilePathDestop));
                                                                       json["syncUpdate"] = "1";
                                                                       File.WriteAllText(_syncConfig.StatusFilePathDestop, json.ToString());
                                                                   }
                                                                   return;
                                                               }
                                                               if (!updateFileDir.EndsWith("mac"))
                                                               {
                                                                   var tempUpdateFilePath2 = updateFileDir + Path.DirectorySeparatorChar + "KiteSetup.msi";
                                                                   if (File.Exists(tempUpdateFilePath2))
                                                                       File.Delete(tempUpdateFilePath2);
                                                                   File.Copy(tempUpdateFilePath, tempUpdateFilePath2);
                                                               }
                                                               return;
                                                           }
                                                           if (!IoUtils.ExecStartDirectoryForUpdateFiles(_syncConfig.DownloadLocation))
                                                           {
                                                               _syncConfig.LogMessage(Severity.Error,
                                                                                      "There is an old file to be removed to update.");
                                                               return;
                                                           }
                                                           if (File.Exists(_syncConfig.StatusFilePathDestop))
                                                           {
                                                               var json = JObject.Parse(File.ReadAllText(_syncConfig.StatusFilePathDestop));
                                                               json["syncUpdate"] = "1";
                                                               File.WriteAllText(_syncConfig.StatusFilePathDestop,
                                                                                 json.ToString());
                                                           }
                                                           _fileInfoRepository.Log(Severity.Error,
                                                                                   Language.GetString("LOG_UPDATE_FAIL"));
                                                           return;
                                                       }
                                                       if (File.Exists(_syncConfig.StatusFilePathDestop))
                                                       {
                                                           var json = JObject.Parse(File.ReadAllText(_syncConfig.StatusFilePathDestop));
                                                           json["syncUpdate"] = "1";
                                                           File.WriteAllText(_syncConfig.StatusFilePathDestop, json.ToString());
                                                       }
                                                       _fileInfoRepository.Log(Severity.Error,
                                                                               Language.GetString("LOG_UPDATE_FAIL"));
                                                   }
                                               }
                                               catch (Exception e)
                                               {
                                                   _logger.LogException(e);
                                               }
                                               finally
                                               {
                                                   try
                                                   {
                                                       if (File.Exists(tempFilePath))
                                                           File.Delete(tempFilePath);
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       _logger.LogException(e);
                                                   }
                                                   try
                                                   {
                                                       if (File.Exists(tempFilePathDecrypted))
                                                           File.Delete(tempFilePathDecrypted);
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       _logger.LogException(e);
                                                   }
                                                   try
                                                   {
                                                       if (File.Exists(tempFilePathDecryptedFinal))
                                                           File.Delete(tempFilePathDecryptedFinal);
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       _logger.LogException(e);
                                                   }
                                               }
                                           });
                updateCheck.Start(TaskScheduler.Default);
            }
        }
#endif
        public void CheckForUpdate(bool calledByUser)
        {
            Task.Run(() => CheckForUpdate((object)calledByUser));
        }

        public bool NotSyncableFilesContains(ReasonNotToSync reasonNotToSync, string path)
        {
            return NotSyncableFiles.Contains(reasonNotToSync, path);
        }

        public bool NotSyncableFilesContains(string path)
        {
            return NotSyncableFiles.Contains(path);
        }

        public void NotSyncableFilesRemove(string path)
        {
            NotSyncableFiles.Remove(path);
        }

        internal void OnDownloadingNewFile(string fullPath)
        {
            _downloadingNewFile?.Invoke(fullPath);
        }

        internal void OnDownloadCompleted(string fullPath)
        {
            _downloadCompleted?.Invoke(fullPath);
        }

        public void DeleteTemporaryFolder(string oldSyncLocation)
        {
            if(!string.IsNullOrEmpty(oldSyncLocation))
            {
                var tempfolderPath = _syncConfig.GetTempSyncLocation(oldSyncLocation);
                {
                    if (Directory.Exists(tempfolderPath))
                        try
                        {
                            Directory.Delete(tempfolderPath, true);
                        }
                        catch (Exception e)
                        {
                            _logger.LogException(e);
                        }
                }
            }
        }

        internal void DeleteTemporaryFile(RevInfo revInfo)
        {
            if (!string.IsNullOrEmpty(revInfo.TemporaryFilePath))
            {
                if (File.Exists(revInfo.TemporaryFilePath))
                {
                    try
                    {
                        File.Delete(revInfo.TemporaryFilePath);
                        revInfo.TemporaryFilePath = null;
                        revInfo.TemporaryFileMd5 = null;
                    }
                    catch (Exception e)
                    {
                        _logger.LogException(e);
                    }
                }
                else
                {
                    revInfo.TemporaryFilePath = null;
                    revInfo.TemporaryFileMd5 = null;
                }
            }
        }

    }
}
