/*
 * Wraps the server's REST transfer endpoints in blocking HttpWebRequest calls. Peek reads only the
 * response headers to learn a file's name and MIME type, Download streams a body into a local
 * folder, Upload sends a file as multipart form data, and EcRequestResponse and InvokeApi return a
 * body as text or as bytes. Each of these builds its request with ApiHelper.CreateRequest from a
 * RestRequestData and adds the bearer token, the version header and the long timeout. Failures are
 * caught inside the methods and logged, and are also reported through data.LoggingCallback when
 * one is supplied, so callers see failure as a null or unsuccessful return value. UploadToFolder
 * and GetFileParentId instead go through a new EnterpriseApiProvider that points at https on
 * SyncConfig.Auth and uses the base class's AccessToken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using File = System.IO.File;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.EnterpriseApi;
using Gallerel.EnterpriseApi.Utilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Utilities;
using Gallerel.Utilities.Mime;
using Newtonsoft.Json;
using Gallerel.L10N.StringRepository.Resources.DesktopEdit;
using Gallerel.ServerAccessUtilities;

namespace Gallerel.Sync.V3Api
{
    /// <summary>
    /// Wrapper to call the file transfers 1.0 apis provided over rest.
    /// </summary>
    public class RestApiProvider : V3ApiProvider, IServerFacade
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public RestApiProvider(ILogger logger, IListCallsLogger listCallsLogger, IConfiguration syncConfig, IBrandableStrings brandable, IFoldersToSync foldersToSync, IFileInfoRepository fileInfoRepository)
            : base(logger, listCallsLogger, syncConfig, brandable, foldersToSync, fileInfoRepository) { }

        /// <summary>
        /// Executes a GET to the provided Gallerel V3 API Url but does not download content
        /// from the returned response. This performs a sanity check on the requested URL and fetches
        /// the filename from the response header, which will be required for a subsequent Download().
        /// </summary>
        /// <param name="data">All data needed for the request</param>
        /// <param name="fileName">the parsed filename, or null on failure</param>
        /// <param name="mimeType">the mime type of the file</param>
        public void Peek(RestRequestData data, out string fileName, out string mimeType, bool addRange = true)
        {
            // default...
            fileName = null;
            // Both outputs stay null on every failure path, so a null fileName is how callers
            // learn that peeking failed.
            mimeType = null;

            // Only GET is peeked. Any other method returns at once, with no request sent and both
            // outputs null.
            if (data.Method != "GET")
            {
                return;
            }

            try
            {
                var request = ApiHelper.CreateRequest(data);
                request.Headers.Add("Authorization", string.Format("Bearer {0}", data.Token));
                if (addRange)
                {
                    // Asks for bytes 0-0 only, so a successful response carries the headers and at
                    // most one byte of body. A server that cannot satisfy that range, for example
                    // for an empty file, answers 416, and the catch below then retries without a
                    // range.
                    request.AddRange(0, 0);
                }

                // HttpWebRequest.Timeout is in milliseconds, so int.MaxValue is about 24.8 days,
                // which in practice means the request does not time out.
                request.Timeout = int.MaxValue;
                request.KeepAlive = true;

                request.Headers["X-Gallerel-Version"] = "8.1";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                // The response is disposed without its stream ever being read, which keeps Peek
                // from downloading the content.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var message = response.StatusCode + ", " + response.StatusDescription;
                    Logger.WriteLine(Severity.Information, $"response to request: {message}");

                    string disposition = response.Headers["Content-Disposition"];
                    // Splits only on a semicolon followed by one space. For the header attachment;
                    // filename="report.pdf" this gives two parts: attachment and
                    // filename="report.pdf".
                    string[] dispositions = !string.IsNullOrEmpty(disposition) ? disposition.Split(new string[] { "; " }, StringSplitOptions.None) : null;
                    // A name is only taken when one part equals attachment exactly. An inline
                    // disposition, or a header without the space after the semicolon, leaves the
                    // name null. Otherwise the first part that starts with filename is used.
                    string filenameString = dispositions != null && dispositions.Contains("attachment")
                        ? dispositions.First(x => x.StartsWith("filename")) : null;
                    // Splitting on the first '=' only keeps any '=' inside the name:
                    // filename="a=b.txt" becomes filename and "a=b.txt".
                    string[] filenameList = filenameString != null ? filenameString.Split(new[] { '=' }, 2) : null;
                    // The surrounding quotes are trimmed before Utf8Decode, so the example above
                    // yields a=b.txt. A part with no '=' leaves fileName null.
                    fileName = filenameList != null && filenameList.Length == 2 ? filenameList[1].Trim('\"').Utf8Decode() : null;
                    // WebHeaderCollection lookups ignore case, so this reads the Content-Type
                    // header. The value is null when the header is absent.
                    mimeType = response.Headers["content-type"];
                }
            }
            catch (WebException ex)
            {
                // The 416 is recognised from the exception text. The retry passes addRange as
                // false, so this branch cannot match a second time and the recursion stops after
                // one extra request.
                if (addRange && !string.IsNullOrEmpty(ex.Message) && ex.Message.Contains($"416"))
                {
                    // The retry writes straight into this call's out parameters. Whatever it
                    // finds, or its nulls on failure, is what the caller receives.
                    Peek(data, out fileName, out mimeType, false);
                    return;
                }

                if (data.LoggingCallback != null)
                {
                    // Prefers the server's own error message, parsed from the response body.
                    // GetDesktopEditErrorPayload returns null when that body is missing or cannot
                    // be parsed.
                    var message = GetDesktopEditErrorPayload(ex);
                    if (message != null && !string.IsNullOrWhiteSpace(message.message))
                    {
                        data.LoggingCallback.Invoke(Severity.Warning, message.message);
                    }
                    else
                    {
                        // Falls back to a generic localized message that names the URL, keeping
                        // the original exception as the inner exception.
                        data.LoggingCallback.Invoke(Severity.Warning, new WebException(String.Format(DesktopEditResource.PeekFailed, data.Url), ex));
                    }
                }
                Logger.LogException(ex);
            }
            catch (Exception exception)
            {
                // Failures other than WebException, such as errors while building the request, are
                // reported with the generic message only.
                if (data.LoggingCallback != null)
                {
                    data.LoggingCallback.Invoke(Severity.Warning, new Exception(String.Format(DesktopEditResource.PeekFailed, data.Url), exception));
                }
                Logger.LogException(exception, String.Format(DesktopEditResource.PeekFailed, data.Url));
            }
        }

        /// <summary>
        /// Executes a GET to the provided Gallerel V3 API Url and streams down the contents
        /// of the response, saving it to the specified local path. The first response header
        /// is expected to be "Content-Disposition" and holds the "server intended" name of the actual file requested.
        /// </summary>
        /// <param name="data">All data needed for the request</param>
        /// <param name="folderPath">the local absolute path to save the file to</param>
        /// <returns>The file path on success or null on failure, or we "already have this file"</returns>
        public string Download(RestRequestData data, string folderPath, bool overwriteExistingFile, out bool fileAlreadyExists)
        {
            // Stays null unless the body was written out completely, and it is the value returned
            // at the end. The inner failures that are only logged also end in that return.
            string filepath = null;

            try
            {
                // Unlike Peek, no Range header is added, and the HTTP method is whatever data
                // specifies.
                var request = ApiHelper.CreateRequest(data);
                request.Headers.Add("Authorization", string.Format("Bearer {0}", data.Token));

                request.Timeout = int.MaxValue;
                request.KeepAlive = true;

                request.Headers["X-Gallerel-Version"] = "8.1";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                // GetResponse() forces a synchronous operation :(
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var message = response.StatusCode + ", " + response.StatusDescription;
                    Logger.WriteLine(Severity.Information, $"response to request: {message}");

                    string disposition = response.Headers["Content-Disposition"];
                    string[] dispositions = !string.IsNullOrEmpty(disposition) ? disposition.Split(new string[] { "; " }, StringSplitOptions.None) : null;
                    string filenameString = dispositions != null && dispositions.Contains("attachment")
                        ? dispositions.First(x => x.StartsWith("filename")) : null;
                    string[] filenameList = filenameString != null ? filenameString.Split(new[] { '=' }, 2) : null;
                    // Utf8Decode runs only after the emptiness check below, so an empty quoted
                    // name counts as no name at all.
                    string filename = filenameList != null && filenameList.Length == 2 ? filenameList[1].Trim('\"') : null;

                    if (!string.IsNullOrEmpty(filename))
                    {
                        filename = filename.Utf8Decode();
                        // The body stream is opened only once a name is known. A response without
                        // a usable name is never read, and the method returns null.
                        using (var stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                try
                                {
                                    // Creates the whole folder chain when it is missing, so
                                    // callers may pass a folder that does not exist yet.
                                    if (!Directory.Exists(folderPath))
                                    {
                                        Directory.CreateDirectory(folderPath);
                                    }

                                    // Path.Combine returns the second argument unchanged when that
                                    // argument is rooted, and a name containing .. segments climbs
                                    // out of folderPath. For these reasons the combined path is
                                    // checked before anything is written.
                                    var localPath = Path.Combine(folderPath, filename);
                                    if (!IsInsideFolder(folderPath, localPath))
                                    {
                                        // Caught by the handler just below, which reports
                                        // DownloadFailed and leaves filepath null.
                                        throw new IOException($"File name resolves outside the target folder: {filename}");
                                    }

                                    // With overwrite off, an existing file is left untouched and
                                    // its path is returned with fileAlreadyExists set to true. The
                                    // caller therefore gets a non-null path even though no bytes
                                    // were downloaded.
                                    if (!overwriteExistingFile && File.Exists(localPath))
                                    {
                                        Logger.WriteLine(Severity.Trace, $"File already existed: { filename }");
                                        fileAlreadyExists = true;
                                        return localPath;
                                    }

                                    using (var reader = new BinaryReader(stream))
                                    {
                                        // FileMode.Create truncates any existing file, which is
                                        // how overwriteExistingFile set to true replaces the old
                                        // content.
                                        using (var fileStream = new FileStream(localPath, FileMode.Create))
                                        {
                                            using (var writer = new BinaryWriter(fileStream))
                                            {
                                                try
                                                {
                                                    while (true)
                                                    {
                                                        // ReadBytes returns fewer than 10000 bytes at the
                                                        // end of the body and an empty array once the stream
                                                        // is exhausted, which ends the loop. A 25000-byte
                                                        // body is therefore written as 10000, 10000 and 5000
                                                        // bytes.
                                                        var bytes = reader.ReadBytes(10000);
                                                        if (bytes.Length <= 0)
                                                        {
                                                            break;
                                                        }
                                                        writer.Write(bytes);
                                                    }
                                                }
                                                catch (Exception exception)
                                                {
                                                    // A mid-stream read failure is reported here and
                                                    // the download returns null.
                                                    if (data.LoggingCallback != null)
                                                    {
                                                        data.LoggingCallback.Invoke(Severity.Warning, new Exception(String.Format(DesktopEditResource.DownloadFailed, filename), exception));
                                                    }
                                                    Logger.LogException(exception, $"Error downloading file: {filename}");
                                                    fileAlreadyExists = false;
                                                    // Returning here disposes the writer and the file
                                                    // stream, so the partly written file remains at
                                                    // localPath.
                                                    return null;
                                                }
                                            }
                                        }
                                    }

                                    // Set only after the writers have been disposed, so the file
                                    // is flushed and closed by the time its path is returned.
                                    filepath = localPath;
                                    Logger.WriteLine(Severity.Trace, $"File downloaded {filename}");
                                }
                                catch (Exception exception)
                                {
                                    // Covers failures in folder creation, the path check, the
                                    // existence check and file opening. Nothing is rethrown, so
                                    // the method then returns null.
                                    if (data.LoggingCallback != null)
                                    {
                                        data.LoggingCallback.Invoke(Severity.Warning, new Exception(String.Format(DesktopEditResource.DownloadFailed, filename), exception));
                                    }
                                    Logger.LogException(exception);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (data.LoggingCallback != null)
                        {
                            // The message gets an empty name, since no file name could be parsed.
                            data.LoggingCallback.Invoke(Severity.Warning, new Exception(String.Format(DesktopEditResource.DownloadFailed, string.Empty)));
                        }
                        Logger.WriteLine(Severity.Warning, $"Unable to determine filename for requested download {data.Url}");
                    }
                }
            }
            catch (Exception exception)
            {
                // Probably want to handle web exceptions
                WebException exceptionWeb = exception as WebException;
                if (exceptionWeb != null)
                {
                    // Called only for its side effect; its return value is not used here.
                    exceptionWeb.HandleWebException();
                }

                if (data.LoggingCallback != null)
                {
                    data.LoggingCallback.Invoke(Severity.Warning, new Exception(String.Format(DesktopEditResource.DownloadFailed, string.Empty), exception));
                }
                Logger.LogException(exception, $"Unable to download file requested at {data.Url}");
                // Failures before any file handling, such as a refused connection or an error
                // status raised by GetResponse, end here with null and fileAlreadyExists set to
                // false.
                fileAlreadyExists = false;
                return null;
            }
            // Reached both on success and after the inner failures that were only logged. An out
            // parameter must be assigned on every path before the method returns.
            fileAlreadyExists = false;
            return filepath;
        }

        /// <summary>
        /// Executes an HTTP POST to the specified Gallerel V3 API Url and returns the parsed response.
        /// </summary>
        /// <param name="data">All data needed for the request</param>
        /// <param name="filename">the filename to upload</param>
        /// <returns>The endpoint's response parsed to an object. Null, upon any error</returns>
        public UploadResult Upload(RestRequestData data, string filename, CancellationToken cancellationToken, bool showNotification = true)
        {
            // Created up front so the error handlers can fill it in. Only the cancellation path
            // returns null instead of this object.
            var result = new UploadResult();
            // NOTE: The HTTPWebRequest API throws an WebException on extreme error conditions, i.e; when it simply cannot
            // create a HTTP request on the specified URL or if the remote end-point does not exist (host unreachable) for example.
            try
            {
                var request = ApiHelper.CreateRequest(data);
                request.Headers.Add("Authorization", string.Format("Bearer {0}", data.Token));
                // With write buffering off, the body goes straight to the network, and
                // HttpWebRequest then requires ContentLength to be set before GetRequestStream is
                // called.
                request.AllowWriteStreamBuffering = false;
                request.Headers["X-Gallerel-Version"] = "8.1";
                request.KeepAlive = true;
                request.Timeout = int.MaxValue;

                request.Accept = "application/json";

                // FileShare.ReadWrite allows uploading a file that another process still has open
                // for writing.
                using (var fileStream = new FileStream(filename, FileMode.Open,
                     FileAccess.Read, FileShare.ReadWrite))
                {
                    // The parts are built over the open file stream, so they have to be written
                    // while that stream is still open, inside this using block.
                    var mimeParts = MimeHelper.BuildMimeParts(
                        filename,
                        fileStream,
                        fileStream.Length);

                    // When no parts are built, no body is sent, but the request is still issued
                    // below and its response is handled as usual.
                    if (mimeParts != null)
                    {
                        request.ContentType = string.Format("multipart/form-data; boundary={0}",
                            mimeParts[0].Boundary);

                        // The declared length is the sum of the part lengths, and it must match
                        // the number of bytes the parts actually write.
                        request.ContentLength = mimeParts.Select(part => part.ContentLength).Sum();

                        using (Stream requestStream = request.GetRequestStream())
                        {
                            foreach (var part in mimeParts)
                            {
                                // Cancellation is checked between parts, and the token is also
                                // passed into Write. Returning null here abandons the request
                                // without reading any response.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return null;
                                }
                                part.Write(requestStream, delegate { return false; }, cancellationToken);
                            }
                        }
                    }

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                // The body is stored even when the status is not a success code,
                                // so callers can still inspect what the server sent.
                                result.Response = reader.ReadToEnd();
                                // Since V3Api does not implement isSuccess flag, set to true here...
                                result.IsSuccess = true;
                                // GetResponse throws a WebException for error status codes, so
                                // this branch only sees other codes such as 202 or 204. IsSuccess
                                // stays true for those, and only a warning is raised.
                                if (response.StatusCode != HttpStatusCode.Created && // Per OpenAPI spec (Gallerel Enterprise FTEv3) HTTP code 201=Created is a valid response code.
                                    response.StatusCode != HttpStatusCode.OK) // Sometimes the API returns 200
                                {
                                    if (data.LoggingCallback != null)
                                    {
                                        // showNotification only silences the callback; the failure
                                        // is still logged.
                                        if (showNotification)
                                        {
                                            data.LoggingCallback.Invoke(Severity.Warning, new Exception(String.Format(DesktopEditResource.UploadFailed, Path.GetFileName(filename))));
                                        }
                                    }
                                    Logger.WriteLine(Severity.Warning, response.StatusDescription);
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException exception)
            {
                if (data.LoggingCallback != null)
                {
                    if (showNotification)
                    {
                        data.LoggingCallback.Invoke(Severity.Warning, new WebException(String.Format(DesktopEditResource.UploadFailed, Path.GetFileName(filename))));
                    }
                }

                // On failure, the details are serialized as JSON into result.Response. Callers
                // then parse that JSON instead of a server body.
                var errorModel = new WebExceptionModel()
                {
                    Message = exception.Message
                };

                // HandleWebException supplies the server's error list, and only an
                // ERR_LICENSE_EXPIRED entry is carried into the model.
                var errorPayload = exception.HandleWebException();

                if (errorPayload.Errors != null)
                {
                    if (errorPayload.Errors.FirstOrDefault(error => string.Equals(error.Code, "ERR_LICENSE_EXPIRED")) != null)
                    {
                        errorModel.EAPICode = "ERR_LICENSE_EXPIRED";
                    }
                }

                // Set HTTP code as int to our WebException model
                if (exception.Response is HttpWebResponse webResponse)
                {
                    // A status code exists only when the server actually answered. For a
                    // connection failure, Response is not an HttpWebResponse and ErrorCode is left
                    // unset.
                    errorModel.ErrorCode = (int)webResponse.StatusCode;
                }

                result.Response = JsonConvert.SerializeObject(errorModel);

                Logger.LogException(exception);
            }
            catch (Exception exception)
            {
                // Other failures, such as a missing local file, leave Response and IsSuccess as
                // they were on the freshly created result.
                if (data.LoggingCallback != null)
                {
                    if (showNotification)
                    {
                        data.LoggingCallback.Invoke(Severity.Warning, new Exception(String.Format(DesktopEditResource.UploadFailed, Path.GetFileName(filename)), exception));
                    }
                }
                Logger.LogException(exception, $"Unable to upload file {filename} requested to location {data.Url}");
            }
            return result;
        }

        /// <summary>
        /// Uploads a local file into the given server folder through the enterprise API.
        /// </summary>
        /// <param name="path">the local path of the file to upload</param>
        /// <param name="folderId">the id of the target folder</param>
        /// <returns>The upload result, holding the error code on failure</returns>
        public async Task<UploadResult> UploadToFolder(string path, int folderId)
        {
            UploadResult result;

            UriBuilder baseUriBuilder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
            // A new client is created on every call, using the proxy from ApiHelper and the
            // AccessToken held by the base class.
            var eClient = new EnterpriseApiProvider(baseUriBuilder.ToString(), ApiHelper.Proxy, this.AccessToken, this.Logger);

            // The progress callback is empty, so progress reports are discarded.
            var response = await eClient.UploadFileToFolderAsync(path, folderId, new Progress<int>(i => { }));

            result = new UploadResult();
            // Success means the response had no error list at all, so an empty but non-null list
            // still counts as a failure.
            result.IsSuccess = (response.Errors == null);

            if (result.IsSuccess == false) // Check for errors
            {
                // The Code of the error returned by HandleEapiError becomes Response. On failure
                // Response therefore holds an error code rather than a server body, and it stays
                // unset when no error is returned.
                var error = HandleEapiError(response.Errors);
                if (error != null)
                {
                    result.Response = error.Code;
                }
            }
            return result;
        }


        /// <summary>
        /// Executes an HTTP GET on the provided Gallerel V3 API URL. The resulting
        /// JSON response (String) is returned to the caller, or null if an error occurred
        /// in which case the exception is logged.
        /// </summary>
        /// <param name="data">RestRequestData - URL, Method and Payload</param>
        /// <returns>JSON formatted content or null on error</returns>
        public string EcRequestResponse(RestRequestData data)
        {
            // Null unless a response body was read completely. Every failure is logged and leads
            // to null.
            string json = null;
            try
            {
                // The HTTP method comes from data, so this method also serves non-GET calls whose
                // answer is needed as text.
                var request = ApiHelper.CreateRequest(data);
                request.Headers.Add("Authorization", string.Format("Bearer {0}", data.Token));

                request.Timeout = int.MaxValue;
                request.KeepAlive = true;

                request.Headers["X-Gallerel-Version"] = "8.1";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var message = response.StatusCode + ", " + response.StatusDescription;
                    Logger.WriteLine(Severity.Information, $"response to request: {message}");
                    using (var stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // StreamReader uses a byte order mark to detect the encoding when one
                            // is present and otherwise reads the body as UTF-8.
                            json = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException exception)
            {
                if (data.LoggingCallback != null)
                {
                    // String.Format with no arguments simply returns the resource text, so this
                    // message does not include the URL.
                    data.LoggingCallback.Invoke(Severity.Warning, new WebException(String.Format(DesktopEditResource.ECRequestFailed), exception));
                }
                Logger.LogException(exception);
            }
            catch (Exception exception)
            {
                if (data.LoggingCallback != null)
                {
                    data.LoggingCallback.Invoke(Severity.Warning, new Exception(String.Format(DesktopEditResource.ECRequestFailed), exception));
                }
                Logger.LogException(exception, $"Unable to obtain details of file requested to location {data.Url}");
            }
            return json;
        }

        /// <summary>
        /// Invokes a V3 API and streams down the response. The API's are expected to be one of Get/Send content api's,
        /// and the response is expected to be a StatusCode of OK. Anything else is considered an error.
        /// </summary>
        /// <param name="data">Request information</param>
        /// <returns>The response of API</returns>
        public byte[] InvokeApi(RestRequestData data)
        {
            try
            {
                var request = ApiHelper.CreateRequest(data);
                request.Headers.Add("Authorization", string.Format("Bearer {0}", data.Token));

                request.Timeout = int.MaxValue;
                request.KeepAlive = true;

                request.Headers["X-Gallerel-Version"] = "8.1";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                // GetResponse() forces a synchronous operation :(
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // The status code is not checked here. Error statuses surface as a
                    // WebException from GetResponse and end up in the catch below.
                    using (var stream = response.GetResponseStream())
                    {
                        using (var ms = new MemoryStream())
                        {
                            // Copies the body into memory in 16 KB chunks, so the whole response
                            // is held in memory before it is returned.
                            var buffer = new byte[16384];
                            int count;
                            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                ms.Write(buffer, 0, count);
                            }
                            // ToArray returns only the bytes that were written, not the
                            // MemoryStream's spare capacity.
                            return ms.ToArray();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures here are only logged: no LoggingCallback is invoked, and the method
                // returns null.
                Logger.LogException(exception);
            }
            return null;
        }

        /// <summary>
        /// Returns the parent folder Id of a given fileId
        /// </summary>
        /// <param name="fileId">FileId</param>
        /// <returns>ParentID if found</returns>
        public async Task<int> GetFileParentId(int fileId)
        {
            // -1 is returned when the enterprise API gives back no file data, so callers must
            // treat it as "not found".
            int result = -1;

            UriBuilder baseUriBuilder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
            var eClient = new EnterpriseApiProvider(baseUriBuilder.ToString(), ApiHelper.Proxy, this.AccessToken, this.Logger);

            // Exceptions from the client are not caught here; they reach the awaiting caller.
            var response = await eClient.GetFileAsync(fileId);
            if (response.Data != null)
            {
                result = response.Data.ParentId;
            }
            return result;
        }

        /// <summary>
        /// Decides whether localPath lies inside folderPath. Both are first made absolute, which
        /// resolves any . and .. segments.
        /// </summary>
        private static bool IsInsideFolder(string folderPath, string localPath)
        {
            var baseFull = Path.GetFullPath(folderPath);
            // The trailing separator keeps sibling folders that share a prefix out. Without it,
            // C:\Sync would be a prefix of C:\SyncOld\a.txt, but C:\Sync\ is not.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            // Example: folderPath C:\Sync with localPath C:\Sync\..\x.txt resolves to C:\x.txt.
            // That does not start with C:\Sync\, so Download refuses to write it.
            var full = Path.GetFullPath(localPath);
            // The comparison ignores case, so paths differing only in letter case count as the
            // same folder.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns the body of a failed response into a DesktopEditErrorPayload. Peek uses it to show
        /// the server's own error message.
        /// </summary>
        internal static DesktopEditErrorPayload GetDesktopEditErrorPayload(WebException webException)
        {
            DesktopEditErrorPayload errorPayload = null;
            try
            {
                string responseString = ServerAccessUtilities.WebHelper.GetStringFromWebException(webException);

                // A blank body gives null without any attempt to parse it.
                if (!string.IsNullOrWhiteSpace(responseString))
                {
                    errorPayload = JsonConvert.DeserializeObject<DesktopEditErrorPayload>(responseString, JsonHelper.Settings);
                }
            }
            catch 
            { }

            // The empty catch swallows every exception from reading or parsing. Callers therefore
            // get either a payload or null, never a new exception.
            return errorPayload;
        }
    }
}
