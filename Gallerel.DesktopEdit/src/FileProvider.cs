/*
 * Drives one desktop edit of a server file through ServerFacade requests built by CreateRequest.
 * Later requests carry the token that Refresh stores, so Refresh has to succeed first. Download,
 * then GetFileInfo, set the baselines (hash, write time, server name) that monitoring compares
 * against. The monitor thread polls once a second while the editor holds the file and uploads when
 * both write time and MD5 have changed. At the end it marks the file Done and removes it from the
 * list, with status and notifications going to FileData and DesktopEditEventAggregator.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.DesktopEdit.DataModels;
using Gallerel.DesktopEdit.Utilities;
using Gallerel.DesktopEdit.UtilityModels;
using Gallerel.L10N.StringRepository.Resources.DesktopEdit;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using Newtonsoft.Json;
using static Gallerel.DesktopEdit.Utilities.Components;

namespace Gallerel.DesktopEdit
{
    /// <summary>
    /// One edit of one server file: trades the web token for an access token, downloads the file,
    /// watches the local copy while the application holds it and sends each saved version back.
    /// </summary>
    internal class FileProvider
    {
        /// <summary>
        /// Milliseconds between checks of the local file, and between transaction polls.
        /// </summary>
        private const int MonitorInterval = 1000;
        private readonly Metadata _metadata;
        private Thread _monitorThread;

        internal FileProvider(DesktopEditFileData fileData)
        {
            FileData = fileData;
            _metadata = new Metadata { FileId = fileData.FileId, Host = fileData.Host };
            // ForceAppToClose is read when the event fires, so it can be assigned after
            // construction. If it is unset, the event does nothing.
            FileData.ForceCloseEvent += () => ForceAppToClose?.Invoke();
        }

        internal DesktopEditFileData FileData { get; }

        internal string LocalFilePath { get; private set; }

        /// <summary>
        /// The server's name once GetFileInfo has found one, otherwise the local file name.
        /// </summary>
        internal string FileName => _metadata.FileName ?? Path.GetFileName(LocalFilePath);

        internal Func<bool> BringAppToForeground { get; set; }

        internal Func<bool> ForceAppToClose { get; set; }

        private string ContentPath => $"/rest/files/{FileData.FileId}/content";

        internal bool Refresh(out string error)
        {
            // The refresh token is escaped into the query. The next line replaces the token
            // CreateRequest put in with ServerFacade.AccessToken.
            var request = CreateRequest("POST", "/oauth/token",
                "?grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(FileData.RefreshToken));
            request.Token = ServerFacade.AccessToken;
            var json = ServerFacade.EcRequestResponse(request);
            // A failed call clears the stored token, so later requests go without one. Success
            // needs a non-empty access_token, and error carries the server's error field.
            _metadata.Token = json == null ? null : JsonConvert.DeserializeObject<GallerelToken>(json);
            error = _metadata.Token?.error;
            return !string.IsNullOrEmpty(_metadata.Token?.access_token);
        }

        internal void Peek(out string filePath, out string mimeType)
        {
            ServerFacade.Peek(CreateRequest("GET", ContentPath), out filePath, out mimeType);
        }

        internal void Download(string tempFolderPath)
        {
            FileData.Status = DesktopEditFileStatus.Downloading;
            // The returned path is null on failure, which ends the edit here with Error status and
            // removes the entry.
            LocalFilePath = ServerFacade.Download(CreateRequest("GET", ContentPath), tempFolderPath, true, out _);
            FileData.IsValid = LocalFilePath != null;
            if (!FileData.IsValid)
            {
                FileData.Status = DesktopEditFileStatus.Error;
                FileData.RemoveFileFromList();
                return;
            }

            _metadata.TempFolderName = tempFolderPath;
            // The hash of the downloaded copy is the baseline that UploadIfChanged compares
            // against.
            FileData.FileCreatedMD5 = GetMd5();
            FileData.Status = DesktopEditFileStatus.Downloaded;
            DesktopEditEventAggregator.SendNotification(string.Format(DesktopEditResource.FileDownloaded, LocalFilePath));
        }

        internal async Task GetFileInfo()
        {
            var json = await Task.Run(() =>
                ServerFacade.EcRequestResponse(CreateRequest("GET", "/rest/files", "?id:in=" + FileData.FileId)));
            var files = json == null ? null : JsonConvert.DeserializeObject<ModelContainer<EcFile>>(json);
            // Only the first returned file names the edit. With no data the name stays unset and
            // FileName falls back to the local name.
            if (ModelContainer<EcFile>.HasData(files))
                _metadata.FileName = files.Data[0].Name;
            // This is the baseline write time that UploadIfChanged compares each poll against.
            _metadata.LastModifiedTimeStamp = File.GetLastWriteTimeUtc(LocalFilePath);
        }

        internal void StartMonitoringThread()
        {
            // A repeated call starts no second thread.
            if (_monitorThread != null)
                return;
            // A background thread does not keep the process alive on exit.
            _monitorThread = new Thread(Monitor) { IsBackground = true };
            _monitorThread.Start();
        }

        /// <summary>
        /// Also covers the elevated start, after which LaunchApp starts no monitoring thread.
        /// </summary>
        internal void StartMonitoring()
        {
            StartMonitoringThread();
        }

        internal void LogError(Severity severity, object error)
        {
            // An exception contributes its message and anything else its string form. The text is
            // kept on FileData and also sent as a notification.
            FileData.ErrorMessage = error is Exception exception ? exception.Message : Convert.ToString(error);
            DesktopEditEventAggregator.SendNotification(FileData.ErrorMessage, severity);
        }

        internal void NotifyError(string error)
        {
            DesktopEditEventAggregator.DisplayError(error);
        }

        /// <summary>
        /// The edit lasts while the application keeps the file locked; the state after the lock is
        /// released is still sent before the file leaves the list.
        /// </summary>
        private void Monitor()
        {
            bool inUse;
            do
            {
                // Each pass sleeps, checks the lock, then uploads. In the pass that finds the file
                // free, the last saved state is still uploaded before the loop ends.
                Thread.Sleep(MonitorInterval);
                inUse = IsFileInUse();
                try
                {
                    UploadIfChanged();
                }
                catch (Exception ex)
                {
                    // An error in one pass is logged and the loop continues.
                    Logger.LogException(ex);
                }
            } while (inUse);

            FileData.Status = DesktopEditFileStatus.Done;
            FileData.RemoveFileFromList();
        }

        private bool IsFileInUse()
        {
            try
            {
                // Opening for exclusive write succeeds only when no other process has the file
                // open; the handle is closed at once.
                using (File.Open(LocalFilePath, FileMode.Open, FileAccess.Write, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                // A busy file counts as in use only while it exists, so a deleted file ends
                // monitoring.
                return File.Exists(LocalFilePath);
            }
        }

        private void UploadIfChanged()
        {
            // Same write time means nothing was saved since the last check.
            if (!File.Exists(LocalFilePath) || File.GetLastWriteTimeUtc(LocalFilePath) == _metadata.LastModifiedTimeStamp)
                return;
            // The write time is taken before hashing, so a save with unchanged content is hashed
            // once, not every second. A failed upload is therefore retried only after the next
            // write.
            _metadata.LastModifiedTimeStamp = File.GetLastWriteTimeUtc(LocalFilePath);

            var md5 = GetMd5();
            // Content equal to the last uploaded or downloaded version is not sent.
            if (md5 == FileData.FileCreatedMD5)
                return;
            FileData.Status = DesktopEditFileStatus.Saving;
            // The hash baseline moves only when the upload succeeds.
            if (Upload())
                FileData.FileCreatedMD5 = md5;
        }

        private bool Upload()
        {
            FileData.Status = DesktopEditFileStatus.Uploading;
            var result = ServerFacade.Upload(CreateRequest("POST", $"/rest/files/{FileData.FileId}/actions/file"),
                LocalFilePath, CancellationToken.None, false);
            if (result == null || !result.IsSuccess)
            {
                // A failure body, when present, is read as a WebExceptionModel to pick the
                // message: expired license first, then 401 or 403, else the generic upload
                // failure.
                var error = result?.Response == null ? null : JsonConvert.DeserializeObject<WebExceptionModel>(result.Response);
                return Fail(error?.EAPICode == "ERR_LICENSE_EXPIRED" ? DesktopEditResource.FileUploadLicenseExpired
                    : error?.ErrorCode == 401 || error?.ErrorCode == 403 ? DesktopEditResource.UnauthorizedSave
                    : DesktopEditResource.UploadFailed);
            }

            // The upload reply is read as a transfer status; without a transaction id it is used
            // as is.
            var status = JsonConvert.DeserializeObject<EcTransferStatus>(result.Response);
            // A file that came from the web app with a transaction is moved on by the server; its
            // scan results are known once the transaction has finished.
            while (!string.IsNullOrEmpty(FileData.TransactionId) && status != null && status.IsStatusOnProgress())
            {
                Thread.Sleep(MonitorInterval);
                // A failed poll gives null and ends the wait with no scan result, which counts as
                // success below.
                var json = ServerFacade.EcRequestResponse(CreateRequest("GET", $"/rest/transactions/{FileData.TransactionId}"));
                status = json == null ? null : JsonConvert.DeserializeObject<EcTransferStatus>(json);
            }

            // The antivirus result is checked before DLP, so a file refused by both gets the
            // antivirus message.
            if (status?.AvStatus == AvDlpStatus.Disallowed)
                return Fail(DesktopEditResource.FileAVDisallowed);
            if (status?.DlpStatus == AvDlpStatus.Disallowed)
                return Fail(DesktopEditResource.FileDLPDisallowed);
            // A scan still running only adds a notification; the upload still counts as done.
            if (status?.AvStatus == AvDlpStatus.Scanning)
                DesktopEditEventAggregator.SendNotification(DesktopEditResource.OnAntiVirusScanning);

            FileData.LastUploadedTime = DateTime.Now;
            FileData.Status = DesktopEditFileStatus.Uploaded;
            DesktopEditEventAggregator.SendNotification(string.Format(DesktopEditResource.FileUpdated, FileName));
            return true;
        }

        private bool Fail(string message)
        {
            FileData.Status = DesktopEditFileStatus.Error;
            NotifyError(message);
            return false;
        }

        private string GetMd5()
        {
            // A shared read-write open lets hashing run while the editor holds the file. The
            // result is dash-separated hex such as "AB-CD-...", compared as a string.
            using (var md5 = MD5.Create())
            using (var stream = new FileStream(LocalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return BitConverter.ToString(md5.ComputeHash(stream));
        }

        private RestRequestData CreateRequest(string method, string path, string query = "")
        {
            // The token is the one Refresh stored, null before that. Errors from the call are
            // reported through LogError.
            return new RestRequestData
            {
                Method = method,
                Url = ApiHelper.GetMethodUrl(FileData.Host, path) + query,
                Token = _metadata.Token?.access_token,
                LoggingCallback = LogError
            };
        }
    }
}
