using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.L10N.StringRepository;
using Gallerel.L10N.StringRepository.Resources;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.L10N.StringRepository.Resources.ServerErrorsEAPI;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.V3Api.Adapters;
using Gallerel.Sync.V3Api.InternalInterfaces;
using Gallerel.Sync.V3Api.Model;
using Gallerel.Sync.V3Api.Parameters;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Results;
using Gallerel.Sync.V3Api.Results.Results.Folders.Files;
using Gallerel.ServerAccessUtilities;
using Gallerel.Utilities;
using Gallerel.Utilities.Network;
using Gallerel.Utilities.Threading;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace Gallerel.Sync.V3Api
{

    public partial class V3ApiProvider : IGallerelAPIv2, IFolders, IFiles
    {
        /// <summary>
        /// Shared by all instances, so pings from every provider run one at a time.
        /// </summary>
        static readonly AsyncLock PingLock = new AsyncLock();

        private async Task<RevInfoContainer> MakeTopFolders(bool allSubfoldersAndFiles, CancellationToken cancellationToken)
        {
            RevInfoContainer revInfo;
            try
            {
                // The base and sync folder ids are fetched once, then cached. If either comes back
                // empty, the method throws, and the catch below turns that into a null result.
                if (string.IsNullOrEmpty(_baseDirId))
                {
                    Tuple<string, string> tuple = await GetBaseDirId();
                    _baseDirId = tuple.Item1;
                    SyncDirId = tuple.Item2;
                    if (string.IsNullOrEmpty(_baseDirId) || string.IsNullOrEmpty(SyncDirId)){ throw new NullReferenceException("GetTopFolders: baseDirId == null || myDirId == null"); }
                }
                using (HttpWebResponse response =
                    await GetFoldersAndFilesListResponse(allSubfoldersAndFiles, cancellationToken))
                {
                    if (response != null)
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            if (responseStream != null)
                            {
                                if (allSubfoldersAndFiles)
                                {
                                        revInfo = MakeTopFoldersWithChildren(responseStream, _baseDirId);
                                        // Marked as initialized only after the full tree has been
                                        // parsed; an error payload still gets here with a null
                                        // result.
                                        FoldersToSyncInitialized = true;
                                    }
                                else
                                    revInfo = MakeTopFolders(responseStream, _baseDirId);
                            }
                            else
                                revInfo = null;
                        }
                    }
                    else
                    {
                        revInfo = null;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "getRootFolderBlob failed:");
                revInfo = null;
            }
            return revInfo;
        }

        private RevInfoContainer MakeTopFolders(Stream responseStream, string baseDirId)
        {
            Payload errorPayload;
            var listCallResult = _v3Adapter.GetListCallResult(responseStream, out errorPayload);
            if (errorPayload != null)
            {
                HandleErrorInResponse(errorPayload);
                return null;
            }
            var revInfo = new RevInfoContainer();
            // When the server reports no change, the stored hash is kept and TopFolders is left
            // unset; callers must check UnchangedFromLastSync.
            if (listCallResult.NoChangeOnServer)
            {
                Logger.WriteLine(Severity.TRACE, "Top folders call response is the same as in the previous call");
                revInfo.UnchangedFromLastSync = true;
                return revInfo;
            }
            _topLevelListCallHash = listCallResult.ResultHash;
            revInfo.TopFolders = ListHelper.EnumerateTopFolders(listCallResult, baseDirId, SyncConfig.User, Logger);
            return revInfo;
        }

        public RevInfoContainer MakeTopFoldersWithChildren(Stream responseStream, string baseDirId)
        {
            Payload errorPayload;
            var listCallResult = _v3Adapter.GetListCallResult(responseStream, out errorPayload);
            if (errorPayload != null)
            {
                HandleErrorInResponse(errorPayload);
                return null;
            }

            // The container from the last response is reused, so on a no-change reply callers get
            // the previous tree with the unchanged flag set.
            if (AllEntitiesFromLastResponse == null)
            {
                AllEntitiesFromLastResponse = new RevInfoContainer();
            }

            if (listCallResult.NoChangeOnServer)
            {
                Logger.WriteLine(Severity.TRACE, "All folders and files call response is the same as in the previous call");
                // This flag is not cleared on a changed reply; it goes away only because the
                // container is replaced below.
                AllEntitiesFromLastResponse.UnchangedFromLastSync = true;
            }
            else
            {
                    // Each changed full list is written to its own file named with the local time
                    // to the millisecond. The 12-hour clock with AM/PM keeps names unique within a
                    // day.
                    var fileName = $"{DateTime.Now.ToString("MM_dd_yyyy hh_mm_ss.fff tt", CultureInfo.InvariantCulture)}.json";
                    var json = JsonConvert.SerializeObject(listCallResult, JsonHelper.Settings);
                    ListCallsLogger.Write(json, fileName);
                    Logger.WriteLine(Severity.TRACE, $"List call in {fileName} \n");

                // The hash is updated only for changed replies, so later calls compare against the
                // last tree actually received.
                _fullListCallHash = listCallResult.ResultHash;
                AllEntitiesFromLastResponse = ListHelper.ToRevInfoContainer(listCallResult, baseDirId, SyncConfig.User, Logger);
            }

            return AllEntitiesFromLastResponse;
        }

        private bool CheckAndHandleErrorInResponse(string jsonStr, bool checkJsonStrForErrorCode, out string errorMessage, out int errorCode,
                                         out bool addToActivityWindow)
        {
            addToActivityWindow = false;
            bool isServerError = false;
            errorMessage = string.Empty;
            errorCode = 0;
            try
            {
                // Treated as a server error when the caller asks for it, or when a reply longer
                // than 33 characters has no "\"error\":0" within its first 33 characters. Replies
                // of 33 characters or fewer are never flagged here unless the caller forces the
                // check.
                if (checkJsonStrForErrorCode || ( (!string.IsNullOrEmpty(jsonStr) && (jsonStr.Length > 33) && (jsonStr.IndexOf("\"error\":0", 0, 33, StringComparison.Ordinal) == -1))))
                {
                    isServerError = true;
                    LogError.Invoke(jsonStr);

                    var errPayload = JsonConvert.DeserializeObject<ResponseWithError>(jsonStr, JsonHelper.Settings);
                    if (errPayload != null && errPayload.payload != null)
                    {
                        errorCode = errPayload.payload.code;
                        errorMessage = LocalizedStrings.GetServerMessage(
                            errPayload.payload.code,
                            errPayload.payload.method,
                            errPayload.payload.msg,
                            errPayload.payload.remote_wipe_users, out addToActivityWindow);
                        LogError.Invoke(errorMessage);

                        CheckIfSignOutNeeded(errPayload.payload, null);
                    }
                }
            }
            catch (Exception ex)
            {
                isServerError = true;
                Logger.LogException(ex, "");
            }
            return isServerError;
        }

        private void HandleErrorInResponse(ErrorPayload errorPayload)
        {
            try
            {
                bool addToActivityWindow;
                var errorMessage = LocalizedStrings.GetServerMessage(
                            errorPayload.code,
                            errorPayload.method,
                            errorPayload.msg,
                            errorPayload.remote_wipe_users,
                            out addToActivityWindow);
                LogError.Invoke(errorMessage);
                ShowOnceMessage.Invoke(errorMessage, errorMessage);

                CheckIfSignOutNeeded(errorPayload, null);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception, "");
            }
        }

        private HttpWebResponse GetClientVersionResponse(string version)
        {
            HttpWebResponse resp = null;
            if (!ConnectedToServerAndAuthorized)
                return null;
            // Returns null without sending anything when the client is not authorized or no URL
            // can be built.
            string url = GetMethodUrl("/seos/v3/acfs/account/clientVersion");
            if (url == null)
            {
                return null;
            }
            try
            {
                HttpWebRequest req = CreateAndSetUpHttpWebRequest(url, "", "POST", null, null);

                StringBuilder formBody = new StringBuilder();
                // The token and version go into a form body exactly as given, with no URL
                // encoding.
                formBody.AppendFormat("access_token={0}&version={1}&platform=win",
                                           AccessToken, version);
                using (Stream postDataStream = req.GetRequestStream())
                {
                    BinaryWriter writer = new BinaryWriter(postDataStream);
                    var encoder = new UTF8Encoding();
                    var bytes = encoder.GetBytes(formBody.ToString());
                    writer.Write(bytes);
                    writer.Close();
                }

                // The caller owns the returned response and must dispose it; on failure null is
                // returned.
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException webex)
            {
                HandleWebException(webex, false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "");
            }
            return resp;
        }
        
#if OLDER_COPY
        async Task<OperationResult<TResultType>> Execute<TParameterType, TResultType>(IGallerelAPIv2 sender, Uri uri, TParameterType parameters, CancellationToken cancellationToken, bool checkFileSize = true, IProgress<int> progressProvider = null)
            where TParameterType : class
            where TResultType : class, new()
        {
            bool IsParameterMandatory(object attribute) => attribute is Mandatory;
            bool IsParameterDefaultValue(object attribute) => attribute is DefaultValue;
            bool IsParameterOptional(object attribute) => attribute is Optional;
            bool IsParameterWithDefaultValue(object attribute) => attribute is DefaultValue;
            bool IsParameterIgnore(object attribute) => attribute is Ignore;
            bool IsParameterBase64(object attribute) => attribute is Base64;

            string jsonStr;
            string errorMessage;
            int errorCode;
            bool addToActivityWindow;

                jsonStr = await GetJsonStringFromResponse(uri, sender, "POST",  checkFileSize: checkFileSize, serverParameters: parameters, cancellationToken: cancellationToken, progressProvider: progressProvider).ConfigureAwait(false);

                // An empty reply skips the error check and is deserialized as it is; with Json.NET
                // that yields null, which still counts as success.
                if (!string.IsNullOrEmpty(jsonStr) && CheckAndHandleErrorInResponse(jsonStr, false, out errorMessage, out errorCode, out addToActivityWindow))
                {
                    return OperationResult<TResultType>.Failed(errorCode, errorMessage);
                }

                var response = JsonConvert.DeserializeObject<TResultType>(jsonStr, JsonHelper.Settings);

                // Base64 fields are decoded in place on the deserialized object before it is
                // returned.
                if (response != null) Base64DecodeFields(typeof (TResultType), response);

                return OperationResult<TResultType>.Successful(response);
        }
#endif

        /// <summary>
        /// Recursive method to decode fields marked [Base64]
        /// </summary>
        static void Base64DecodeFields(Type type, object valueType)
        {
            // Only public fields are visited. Collections are walked item by item, and nested
            // types are walked when the field type's declaring type shares a namespace prefix with
            // this type.
            foreach (FieldInfo field in type.GetFields())
            {
                try
                {
                var value = type.InvokeMember(field.Name, BindingFlags.GetField, null, valueType, null);

                if (value != null)
                {
                    if (value is ICollection)
                    {
                        foreach (var item in (value as ICollection))
                        {
                            Base64DecodeFields(item.GetType(), item);
                        }
                    }
                    else if (type.Namespace != null && field.FieldType.DeclaringType != null && !string.IsNullOrEmpty(field.FieldType.DeclaringType.Namespace) && field.FieldType.DeclaringType.Namespace.StartsWith(type.Namespace))
                    {
                        Base64DecodeFields(value.GetType(), value);
                    }
                    else if (field.GetCustomAttributes(typeof (Base64), true).Length > 0)
                    {
                        // this field is Base64.
                                string decodeValue = type.InvokeMember(field.Name, BindingFlags.GetField, null, valueType, null) as string;
                        // Empty or whitespace values are written back unchanged. Anything else
                        // must be valid Base64 encoding UTF-8 text, or decoding throws.
                        if (!string.IsNullOrWhiteSpace(decodeValue))
                            decodeValue = Encoding.UTF8.GetString(Convert.FromBase64String(decodeValue));
                        type.InvokeMember(field.Name, BindingFlags.SetField, null, valueType, new object[] {decodeValue});
                    }
                }
                }
                catch (Exception ex)
                {
                    // Any decode failure stops the whole walk and is rethrown with the field name
                    // attached.
                    throw new Exception($"Base 64 Decoding error! Field '{field.Name}'",ex);
                }
            }
        }

#if OLDER_COPY
        private async Task SendFileWorker(IMessage data, CancellationToken cancellationToken)
        {
            int errorCode;
            string errorMessage, jsonStr = await GetJsonStringFromResponse(data.Address, this, "POST", Encoding.UTF8.GetBytes(data.Package), cancellationToken: cancellationToken).ConfigureAwait(false);
            // Server errors are turned into ServerRejectException so the caller cannot take a
            // rejected send for a success.
            if (CheckAndHandleErrorInResponse(jsonStr, false, out errorMessage, out errorCode, out bool _))
            {
                throw new ServerRejectException(ProcessException(this, new Exception(errorMessage)), errorCode, "");
            }
        }
#endif
        
        bool VerifyCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            bool result = false;
            // A missing certificate, or a host name that does not match, is rejected at once,
            // before any chain or date check runs.
            if (cert == null || (error & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
            {
                Logger.WriteLine(Severity.ERROR, $"Server Certificate rejected: {error}");
                return false;
            }
            {
                // The next check time is set before the chain is checked, so it moves forward even
                // when verification then fails.
                nextCertCheck = DateTime.Now.AddMinutes(15);
                bool isChainValid = Cryptography.VerifyCertificateChain(chain);
                if (isChainValid)
                {
                    // Validity dates are read as strings and parsed in the current culture, then
                    // compared with local time; both bounds are inclusive.
                    var sDate = DateTime.Parse(cert.GetEffectiveDateString());
                    var exDate = DateTime.Parse(cert.GetExpirationDateString());
                    var date = DateTime.Now;
                    if (exDate.CompareTo(date) >= 0 &&
                        sDate.CompareTo(date) <= 0)
                    {
                        result = true;
                        // The verified host is recorded only when both the chain and the date
                        // range pass.
                        this._currentVerifiedHost = SyncConfig.Auth;
                    }
                    else
                    {
                        string message = CommonResource.SslCertificateProblem;
                        Logger.WriteLine(Severity.ERROR, $"Server Certificate not in valid date range. Effective Date: {sDate}  Expire Date: {exDate}");
                        DisplayMessage.Invoke(message, true);
                    }
                }
            }
            return result;
        }
        internal static ErrorPayload GetErrorPayloadFromWebException(WebException webException)
        {
            ErrorPayload errorPayload = null;
            try
            {
                var jsonStr = WebHelper.GetStringFromWebException(webException);
                if (string.IsNullOrWhiteSpace(jsonStr))
                    return null;

                // Substring(0, 25) throws on bodies shorter than 25 characters; the empty catch
                // below then turns that into a null result.
                if (!jsonStr.Substring(0, 25).ToLower().Contains("<!doctype html>"))
                {
                    var errPayload = JsonConvert.DeserializeObject<ResponseWithError>(jsonStr, JsonHelper.Settings);
                    if (errPayload != null)
                    {
                        errorPayload = errPayload.payload;
                    }
                }
                else if (jsonStr.ToLower().Contains("modal-field"))
                {
                    var doc = new HtmlAgilityPack.HtmlDocument();
                    doc.LoadHtml(jsonStr);
                    var nodes= doc.DocumentNode.Descendants("div").Where(d => d.Attributes.Contains("class") && d.Attributes["class"].Value.Contains("modal-field"));
                    foreach (HtmlNode node in nodes)
                    {
                        errorPayload = new ErrorPayload(){msg = node.InnerText};
                        break;
                    }

                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch { }
            return errorPayload;
        }

        #region IFiles API Implementation

        Task<OperationResult<Gallerel.Sync.V3Api.PayloadObjects.File>> IFiles.Remove(Gallerel.Sync.V3Api.Parameters.files.fileBase parameters)
        {
            // These calls go through Execute with no cancellation token; only Download passes one
            // through.
            return Execute<Parameters.files.fileBase, Gallerel.Sync.V3Api.PayloadObjects.File>(this, Url("/seos/v3/acfs/files/remove"), parameters, default(CancellationToken));
        }

        
        Task<OperationResult<Gallerel.Sync.V3Api.PayloadObjects.File>> IFiles.GetInfo(Parameters.files.getInfo parameters)
        {
            return Execute<Parameters.files.getInfo, Gallerel.Sync.V3Api.PayloadObjects.File>(this, Url("/seos/v3/acfs/files/getInfo"), parameters, default(CancellationToken));
        }

        Task<OperationResult<Download>> IFiles.Download(Parameters.files.download parameters, CancellationToken cancellationToken, IProgress<int> progressProvider, bool checkFileSize)
        {
            return Execute<Parameters.files.download, Download>(this, Url("/seos/v3/acfs/files/download"), parameters, cancellationToken, checkFileSize: checkFileSize, progressProvider: progressProvider);
        }

        #endregion

        #region IFolders API Implementation

        Task<OperationResult<Folder>> IFolders.Add(Parameters.folders.create parameters)
        {
            return Execute<Parameters.folders.create, Folder>(this, Url("/seos/v3/acfs/folders/create"), parameters, default(CancellationToken));
        }

        Task<OperationResult<MoveFolderPayload>> IFolders.Move(Parameters.folders.move parameters)
        {
            return Execute<Parameters.folders.move, MoveFolderPayload>(this, Url("/seos/v3/acfs/folders/move"), parameters, default(CancellationToken));
        }

        #endregion

        #region Ping processing

        private void ProcessConnectivityStatus(ConnectivityStatus networkAvailability)
        {
            ConnectivityStatus status = networkAvailability;
            switch (networkAvailability)
            {
                case ConnectivityStatus.NotChecked:
                    Logger.WriteLine(Severity.TRACE, "Internet connection is not checked yet. Waiting for changes...");
                    break;
                case ConnectivityStatus.EventAboutLanAppeared:
                    // The status changes to InternetWorking only if the health probe succeeds.
                    // Otherwise the incoming event status is stored as it is.
                    if (PingInternal())
                    {
                        status = ConnectivityStatus.InternetWorking;
                    }
                    Logger.WriteLine(Severity.TRACE, "Connection found");
                    break;
                case ConnectivityStatus.EventAboutLanRemoved:
                    Logger.WriteLine(Severity.TRACE, "Connection not found");
                    break;
                case ConnectivityStatus.InternetNotWorking:
                    Logger.WriteLine(Severity.TRACE, "Connection found, but VPN required");
                    break;
                case ConnectivityStatus.EventAboutAuthenticationIssue:
                    Logger.WriteLine(Severity.TRACE, "Proxy is not authenticated");
                    break;
                default:
                    // Any status not listed here, InternetWorking included, throws instead of
                    // being stored.
                    throw new ArgumentOutOfRangeException(nameof(networkAvailability));
            }
            ConnectionStatus = status;
        }

        private bool PingInternal(int attempts = 0)
        {
            var result = false;
            string pingUrl = GetMethodUrl("/healthz");
            if (pingUrl != null)
            {
                var httpWebRequest = CreateAndSetUpHttpWebRequest(
                    pingUrl,
                    string.Empty,
                    "GET",
                    timeoutMs: 5000, cancelationToken: null);

                System.Net.WebResponse response = null;
                try
                {
                    try
                    {
                        RetryingToConnect.Invoke(0);
                        response = httpWebRequest.GetResponse();
                        using (var stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    var resp = reader.ReadToEnd();
                                    // Healthy only when the body is exactly "OK\n". Any other body
                                    // marks the network as removed.
                                    if (!string.IsNullOrEmpty(resp) && resp.Equals("OK\n"))
                                    {
                                        result = true;
                                    }
                                    else
                                    {
                                        ConnectionStatus = ConnectivityStatus.EventAboutLanRemoved;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        var retried = false;
                        if (attempts < 5)
                        {
                            // Only a WebException whose inner IOException mentions "handshake", or
                            // any exception whose message says the operation timed out, is
                            // retried. && binds tighter than ||, so the timeout text alone is
                            // enough.
                            if (e is WebException && e.InnerException is IOException &&
                                e.InnerException.Message.Contains("handshake") ||
                                e.Message.Contains("The operation has timed out"))
                            {
                                RetryingToConnect.Invoke(attempts);
                                // At most five retries, each waiting longer: 1 s, 2 s, 3 s, 4 s,
                                // then 5 s, which adds up to 15 s of blocking sleep before the
                                // last attempt.
                                attempts++;
                                Thread.Sleep(1000 * attempts);
                                Logger.WriteLine(Severity.WARN,
                                    $"TLS handshake using URL {pingUrl} failed. Attempt #{attempts}");
                                // A recursive retry's result replaces this one. The outer call
                                // still runs the proxy check below after the retry returns.
                                result = PingInternal(attempts);
                                retried = true;
                            }
                        }

                        if (!retried)
                        {
                            if (e is WebException)
                            {
                                var webException = e as WebException;
                                var httpWebResponse = webException?.Response as HttpWebResponse;
                                // No HTTP response at all, or a 404, is treated as the network
                                // being gone. A 503 instead raises a server-unavailable notice and
                                // leaves the status unchanged.
                                if (httpWebResponse == null || httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    ConnectionStatus = ConnectivityStatus.EventAboutLanRemoved;
                                }
                                else if (httpWebResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                                {
                                    ShowOnceMessage.Invoke("ServerIsUnavailable", ServerErrorsEAPIResource.ServerIsUnavailable);
                                }
                            }

                            Logger.LogException(e, "");
                        }

                        // Runs on every failure that was not retried; a retried call runs its own
                        // check. A non-bypassed proxy with no credentials throws
                        // ProxyAuthException out of the ping, and this is not caught here.
                        if (!retried && httpWebRequest.Proxy != null)
                        {
                            var bypassed = httpWebRequest.Proxy.IsBypassed(httpWebRequest.RequestUri);
                            if (!bypassed)
                            {
                                if (httpWebRequest.Proxy.Credentials == null)
                                {
                                    throw new ProxyAuthException();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    response?.Dispose();
                }
            }
            return result;
        }

        #endregion

        #region Report Processing

        private void ReportStartProcessing(int direction)
        {
            UploadProgress.Invoke(direction);
        }

        #endregion
    }
}
