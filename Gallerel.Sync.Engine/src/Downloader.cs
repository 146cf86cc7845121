/*
 * Downloads a server file version to its local path through a temporary file, while SyncEngine's
 * watchers are switched off so the download's own writes are not picked up as local changes.
 * CreateLocal checks the path and exclusions and fires pre-download events. It then gets a temp
 * file, reusing one left by an earlier run when its recorded MD5 matches the server's, and moves
 * it over the target. If the target is held open, the temp path and MD5 are kept on the local
 * RevInfo for a later attempt. Success updates the stored RevInfo and fires post-download events;
 * otherwise the engine's failure or cancel callbacks run.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.Common.Utilities;
using Gallerel.Utilities;
using Gallerel.Utilities.PInvoke;

namespace Gallerel.Sync.Engine
{
    /// <summary>
    /// Provides ability to download file
    /// </summary>
    internal class Downloader
    {
        private readonly IFileInfoRepository _fileInfoRepository;
        private readonly ILogger _logger;
        private readonly IProgress<int> _progressProvider;
        private readonly IServerFacade _serverFacade;
        private readonly IConfiguration _syncConfig;
        private readonly SyncEngine _syncEngine;

        /// <summary>
        /// Overloaded Constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="syncEngine"></param>
        /// <param name="syncConfig"></param>
        /// <param name="fileInfoRepository"></param>
        /// <param name="serverFacade"></param>
        /// <param name="progressProvider"></param>
        public Downloader(
            ILogger logger,
            SyncEngine syncEngine,
            IConfiguration syncConfig,
            IFileInfoRepository fileInfoRepository,
            IServerFacade serverFacade,
            IProgress<int> progressProvider)
        {
            _logger = logger;
            _syncEngine = syncEngine;
            _syncConfig = syncConfig;
            _fileInfoRepository = fileInfoRepository;
            _serverFacade = serverFacade;
            _progressProvider = progressProvider;
        }

        /// <summary>
        /// Downloads files from the server.
        /// </summary>
        /// <param name="localRevInfo"></param>
        /// <param name="serverRevInfo"></param>
        /// <param name="updating"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="checkMd5"></param>
        /// <returns></returns>
        public async Task<DownloadFileResult> CreateLocal(RevInfo localRevInfo, RevInfo serverRevInfo, bool updating,
            CancellationToken cancellationToken, bool checkMd5 = true)
        {
            // Both flags start false, so every early return below reports the file as not
            // downloaded.
            DownloadFileResult result = new DownloadFileResult();

            var fullPath = _syncConfig.GetFullPath(serverRevInfo);
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                _logger.WriteLine(Severity.Error, "CreateLocal fullPath IsNullOrWhiteSpace!");
                // This returns before the try block, so watchers are never disabled and no failure
                // event fires for an unresolvable path.
                return result;
            }

            # region RiskyDownloadOperation
            // Wrapping disabling & enabling Watchers using Try-Finally
            try
            {
                // The finally block re-enables watchers and clears CurrentDownload on every exit
                // from here, including the early returns and exceptions inside this try.
                _syncEngine.DisableWatchers();
                _syncEngine.CurrentDownload = fullPath;

                if (serverRevInfo.ContinuousSync)
                {
                    // This runs before the exclusion check, so the poll interval is reset even
                    // when the file then turns out to be excluded.
                    _syncEngine.ResetPollInterval();
                }

                if (IsExcludedFromDownload(serverRevInfo, fullPath))
                {
                    // An excluded file returns not downloaded without calling OnDownloadFailed.
                    return result;
                }

                LogAndFirePreDownloadEvents(updating, fullPath);

                var downloadTempFileResult = await GetTempFile(localRevInfo, serverRevInfo, cancellationToken, checkMd5);

                // A null result from GetTempFile means the server download failed.
                if (downloadTempFileResult == null)
                {
                    _syncEngine.OnDownloadFailed(fullPath);
                    return result;
                }

                if (downloadTempFileResult.IsCancellationRequested)
                {
                    _syncEngine.OnDownloadCanceled(fullPath);
                    return result;
                }

                // The temp file's MD5 is passed along so it can be kept on localRevInfo when the
                // target is open or the move throws.
                var moveFileResult = await MoveTempFileToActualFile(localRevInfo, fullPath, downloadTempFileResult.FullPath,
                    downloadTempFileResult.LocalMd5, serverRevInfo, cancellationToken, checkMd5);
                if (moveFileResult.IsDownloaded)
                {
                    UpdateRevInfoOnSuccess(serverRevInfo);
                    _syncEngine.SetReadOnlyAttributeForLockedFile(serverRevInfo);
                    FirePostDownloadEvents(updating, fullPath);
                }
                else
                {
                    // The repository is saved after a failed move; just before this, the move step
                    // may have written the temp path and MD5 onto localRevInfo.
                    _fileInfoRepository.Save(true);
                    result.IsFileAlreadyOpened = moveFileResult.IsFileAlreadyOpened;
                    _syncEngine.OnDownloadFailed(fullPath);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result plus OnDownloadFailed, so callers of
                // CreateLocal never see it thrown.
                _logger.LogException(ex, "");
                _syncEngine.OnDownloadFailed(fullPath);
                return result;
            }
            finally
            {
                Shell32.UpdateShell(fullPath);
                _syncEngine.CurrentDownload = null;
                _syncEngine.EnableWatchers();
            }
            #endregion
            // Reached only when the move succeeded, because every other path inside the try
            // returns early.
            result.IsDownloaded = true;
            return result;
        }

        private void FirePostDownloadEvents(bool updating, string fullPath)
        {
            if (updating)
            {
                _syncEngine.OnLocalFileUpdated(fullPath);
            }
            else
            {
                // A new file raises OnDownloadCompleted, while an update raises
                // OnLocalFileUpdated, matching the pre-download event chosen by
                // LogAndFirePreDownloadEvents.
                _syncEngine.OnDownloadCompleted(fullPath);
            }
        }

        private void UpdateRevInfoOnSuccess(RevInfo revInfo)
        {
            // The file is read at its final path after the move, so the stored write time and
            // file-system id describe the file now on disk.
            FileInfo fileInfo = new FileInfo(_syncConfig.GetFullPath(revInfo));

            revInfo.LocalWriteTime = fileInfo.LastWriteTime;
            revInfo.TimeStamp = revInfo.TimeStamp.ToLocalTime();
            revInfo.FileSystemId = IoUtils.GetOSFileSystemId(fileInfo.FullName, false);

            _fileInfoRepository.SetRevInfo(revInfo.Path, revInfo);
            _fileInfoRepository.Save();
        }

        private async Task<DownloadFileResult> MoveTempFileToActualFile(RevInfo localRevInfo, string fullPath, string tempFilePath, string tempFileMd5,
            RevInfo serverRevInfo, CancellationToken cancellationToken, bool checkMd5)
        {
            DownloadFileResult result = new DownloadFileResult();
            try
            {
                _logger.WriteLine(Severity.Verbose, string.Format("Moving temp file '{0}' to the file '{1}'", tempFilePath, fullPath));

                // If another process holds the target, the temp file is left in place and nothing
                // is overwritten.
                var isFileOpen = _syncEngine.CheckForHoldingProcess(fullPath); 
                if (isFileOpen)
                {
                    //store the local revinfo for subsequent app lifecycle
                    if (localRevInfo != null)
                    {
                        localRevInfo.TemporaryFilePath = tempFilePath;
                        localRevInfo.TemporaryFileMd5 = tempFileMd5;
                    }
                    _logger.WriteLine(Severity.Debug, string.Format("File {0} is being opened in some application: leaving the temp file for next sync", fullPath));
                    result.IsFileAlreadyOpened = true;
                    return result;
                }
               
                // Watchers are switched off again here; the early returns below leave re-enabling
                // them to the caller's finally block.
                _syncEngine.DisableWatchers();
                if (File.Exists(fullPath))
                {
                    // The existing target is removed first because File.Move throws when the
                    // destination already exists.
                    _syncEngine.DeleteFileWithoutWatchers(fullPath);
                }

                IoUtils.CreateFolderIfNeeded(fullPath);
                // If the temp file has vanished since it was downloaded, the content is downloaded
                // again into a fresh temp file and moved the same way.
                if (tempFilePath.IsExist())
                {
                    File.Move(tempFilePath, fullPath);
                    // Clears the Hidden and Temporary attributes given to the temp file when its
                    // download finished.
                    File.SetAttributes(fullPath, FileAttributes.Normal);
                }
                else
                {
                    tempFilePath = IoUtils.GetTempFilePath(_syncConfig.GetTempSyncLocation(_syncConfig.SyncLocation));

                    _logger.WriteLine(Severity.Debug,
                        string.Format("Downloading content of the file '{0}' into the temporary file '{1}'",
                            serverRevInfo.FileName, tempFilePath));

                    var downloadFileResult = await _serverFacade.DownloadFile(
                        serverRevInfo,
                        tempFilePath,
                        cancellationToken,
                        _progressProvider,
                        checkMd5);

                    if (downloadFileResult == null)
                    {
                        _logger.WriteLine(Severity.Verbose,
                            string.Format(
                                "Downloading of data to temporary file '{0}' has failed. See exceptions above",
                                tempFilePath));
                        // A null download result means failure; this path does not store the temp
                        // path on localRevInfo, unlike the open-file and exception paths.
                        return result;
                    }
                    else if (!downloadFileResult.IsCancellationRequested)
                    {
                        File.SetAttributes(tempFilePath, FileAttributes.Hidden | FileAttributes.Temporary);
					    _logger.WriteLine(Severity.Verbose, string.Format("Downloading of data to the temporary file '{0}' has been finished", tempFilePath));

                        if (fullPath.IsExist())
                        {
                            _syncEngine.DeleteFileWithoutWatchers(fullPath);
                        }

                        IoUtils.CreateFolderIfNeeded(fullPath);
                        if (tempFilePath.IsExist())
                        {
                            File.Move(tempFilePath, fullPath);
                            File.SetAttributes(fullPath, FileAttributes.Normal);
                        }
                        else
                        {
                            // The second temp file has also vanished, so the method gives up as
                            // not downloaded.
                            return result;
                        }
                    }
                    else
                    {
                        // A cancelled re-download also returns not downloaded, and the temp file
                        // is not marked or moved.
                        return result;
                    }
                }

                _syncEngine.EnableWatchers();
                _logger.WriteLine(Severity.Debug, string.Format("Moving data to the file {0} has been finished", fullPath));
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "MoveTempFileToActualFile failed!");
                //store the local revinfo for subsequent app lifecycle
                if (localRevInfo != null)
                {
                    // tempFilePath may by now be the second temp path, if the re-download branch
                    // ran, so that file is the one kept for a later attempt.
                    localRevInfo.TemporaryFilePath = tempFilePath;
                    localRevInfo.TemporaryFileMd5 = tempFileMd5;
                }
                return result;
            }
            result.IsDownloaded = true;
            return result;
        }

        private async Task<DownloadResult> GetTempFile(RevInfo localRevInfo, RevInfo serverRevInfo, CancellationToken cancellationToken, bool checkMd5)
        {
            if (localRevInfo != null)
            {
                // A temp file from an earlier run is reused only if it still exists and its
                // recorded MD5 equals the server's current Md5Sum; otherwise it is deleted and the
                // content is downloaded again.
                if (!string.IsNullOrWhiteSpace(localRevInfo.TemporaryFilePath))
                {
                    // Already downloaded temp file in the last run
                    if ((localRevInfo.TemporaryFileMd5 == serverRevInfo.Md5Sum)
                        && (localRevInfo.TemporaryFilePath.IsExist()))
                    {
                        _logger.WriteLine(Severity.Debug,
                            string.Format(
                                "Previously downloaded temporary file '{0}' for the '{1}' exists and matches server version (MD5 = '{2}')",
                                localRevInfo.TemporaryFilePath, localRevInfo.Path,
                                serverRevInfo.Md5Sum));
                        return new DownloadResult(localRevInfo.TemporaryFilePath, localRevInfo.TemporaryFileMd5, false);
                    }
                    _logger.WriteLine(Severity.Debug, string.Format("Previously downloaded temporary file '{0}' for the '{1}' does not exist or doesn't match server version (Local MD5 = {2}, Server MD5 = {3})",
                        localRevInfo.TemporaryFilePath, localRevInfo.Path,
                        localRevInfo.TemporaryFileMd5, serverRevInfo.Md5Sum));
                    // A failed delete of the stale temp file is only logged, so a fresh download
                    // still goes ahead.
                    try
                    {
                        if (File.Exists(localRevInfo.TemporaryFilePath))
                            File.Delete(localRevInfo.TemporaryFilePath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex, "");
                    }
                }
            }

            // Each fresh download goes to a new temp path under the temp sync location, never
            // straight to the target.
            var tempFilePath = IoUtils.GetTempFilePath(_syncConfig.GetTempSyncLocation(_syncConfig.SyncLocation));

            _logger.WriteLine(Severity.Debug,
                string.Format("Downloading content of the file '{0}' into the temporary file '{1}'",
                    serverRevInfo.FileName, tempFilePath));

            var downloadResult = await _serverFacade.DownloadFile(
                serverRevInfo,
                tempFilePath,
                cancellationToken,
                _progressProvider,
                checkMd5);

            // A null result is returned as is, and CreateLocal reports it through
            // OnDownloadFailed.
            if (downloadResult == null)
            {
                _logger.WriteLine(Severity.Verbose,
                    string.Format("Downloading of data to temporary file '{0}' has failed. See exceptions above",
                        tempFilePath));
            }
            else if (!downloadResult.IsCancellationRequested)
            {
                // A temp file is marked Hidden and Temporary only after a completed, uncancelled
                // download.
                File.SetAttributes(tempFilePath, FileAttributes.Hidden | FileAttributes.Temporary);
				_logger.WriteLine(Severity.Verbose, string.Format("Downloading of data to the temporary file '{0}' has been finished", tempFilePath));
            }
            return downloadResult;
        }

        private bool IsExcludedFromDownload(RevInfo revInfo, string fullPath)
        {
            // Viewer-only files are excluded without being added to the not-syncable list.
            if (revInfo.UserRole.ViewerOnly)
            {
                _logger.WriteLine(Severity.Debug, string.Format("WebViewerOnly '{0}' excluded from the download", fullPath));
                return true;
            }

            // Disallowed files and quarantined files shouldn't sync
            // If MD5 is empty or starts with "Generating", this file is under scanning and shouldn't download at this moment
            if (!revInfo.IsAllowed || revInfo.Quarantined || string.IsNullOrEmpty(revInfo.Md5Sum) || revInfo.Md5Sum.StartsWith("Generating"))
            {
                _syncEngine.AddOrRemoveFromNotSyncableList(revInfo, raiseEvent: false);
                _logger.WriteLine(Severity.Debug, string.Format("File {0}' is temporarily unavailable and has been excluded from the download", fullPath));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the update or new-file event from the updating flag, matching what
        /// FirePostDownloadEvents raises after success.
        /// </summary>
        private void LogAndFirePreDownloadEvents(bool updating, string fullPath2)
        {
            if (updating)
            {
                _logger.WriteLine(Severity.Debug, "Updating file by Download: " + fullPath2);
                _syncEngine.OnDownloadingUpdate(fullPath2);
            }
            else
            {
                _logger.WriteLine(Severity.Debug, "Creating file by Download: " + fullPath2);
                _syncEngine.OnDownloadingNewFile(fullPath2);
            }
        }
    }
}
