using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Gallerel.EnterpriseApi;
using Gallerel.EnterpriseApi.Models;
using Gallerel.L10N;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.V3Api.Extensions;
using Gallerel.Sync.V3Api.InternalInterfaces;
using Gallerel.Sync.V3Api.Model;
using Gallerel.Sync.V3Api.Parameters;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Results;
using Gallerel.Sync.V3Api.Results.Results;
using Gallerel.Sync.V3Api.Results.Results.Folders;
using Gallerel.Sync.V3Api.Results.Results.Folders.Files;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Gallerel.Sync.V3Api.InternalExtensions;
using Gallerel.Utilities;
using Gallerel.Utilities.Network;

namespace Gallerel.Sync.V3Api
{
    public partial class V3ApiProvider : IGallerelAPIv2, IFolders, IFiles
    {
        #region public methods

        /// <summary>
        /// Posts a list request for the children of parentfolder to the folders/list endpoint and
        /// hands back the raw HttpWebResponse without reading it, so the caller owns the response
        /// and must close it. The result is null when the provider is not connected and authorized,
        /// when no endpoint URL is found, or when a WebException is caught, so callers have to
        /// check for null before reading.
        /// </summary>
        public async Task<HttpWebResponse> RetrieveAllFoldersAndFilesAsync(string parentfolder, CancellationToken cancellationToken)
        {
            HttpWebResponse response = null;

            // Leaving before any URL or body is built means an unauthorized provider never sends a
            // request and never logs a token.
            if (!ConnectedToServerAndAuthorized)
            {
                return null;
            }

            // GetMethodUrl can yield null for this path, and that case ends the call quietly with
            // a null result instead of throwing.
            string url = this.GetMethodUrl("/seos/v3/acfs/folders/list");
            if (url == null)
            {
                return null;
            }
            StringBuilder postData = new StringBuilder();
            // The body is form-style text with a very large limit so one call returns the whole
            // listing, and with view=all. The folder id is concatenated as given, so the caller
            // passes a value already fit for the body.
            postData.Append("access_token=" + this.AccessToken + "&folderId=" + parentfolder + "&fields=&offset=0&limit=10000000&order_by=&order_type=asc&filter=&view=all&");
            try
            {
                // The request is built as a POST with empty extra arguments. The body is written
                // through the request stream before the response is requested, since
                // GetResponseAsync sends what was written.
                var webRequest = CreateAndSetUpHttpWebRequest(url, "", "POST", null, null);

                using (var outStream = webRequest.GetRequestStream())
                {
                    // Write multipart data to output stream
                    var writer = new BinaryWriter(outStream);
                    var encoding = new UTF8Encoding();
                    // The body is turned into UTF-8 bytes from the builder's current text, before
                    // the masking step below changes that builder.
                    var postBytes = encoding.GetBytes(postData.ToString());
                    writer.Write(postBytes);
                    // Replace edits the StringBuilder itself, swapping the token for XXXX. It runs
                    // only after the bytes were taken, so the sent body keeps the real token while
                    // the log shows the masked one.
                    Logger.WriteLine(Severity.PartialInformation, "Request body: " + postData.Replace(AccessToken, "XXXX"));
                    writer.Close();
                }

                // Get the response.
                response = await webRequest.GetResponseAsync(cancellationToken);
                // The status is logged only when a response came back; the response object itself
                // is returned unread.
                if (response != null)
                    Logger.WriteLine(Severity.PartialInformation, string.Format("Response StatusCode - {0} Response Description - {1} ", response.StatusCode, response.StatusDescription));
            }
            catch (WebException webException)
            {
                // HandleWebException receives true here, as in the other listing method, while
                // Execute passes false. After this call the method returns null, because response
                // was never assigned.
                HandleWebException(webException, true);
            }

            return response;
        }
        /// <summary>
        /// Builds one of two listing requests from the root folder (folderId=0). With
        /// allSubfoldersAndFiles set it asks for the full tree, limited to the folder ids chosen
        /// for sync. Otherwise it asks only for the top-level folders. Each mode appends its own
        /// stored result hash when that hash is not blank. The raw response goes to the caller, or
        /// null under the same conditions as RetrieveAllFoldersAndFilesAsync.
        /// </summary>
        public async Task<HttpWebResponse> RetrieveFolderAndFilesAsync(bool allSubfoldersAndFiles, CancellationToken cancellationToken)
        {
            HttpWebResponse response = null;

            if (!ConnectedToServerAndAuthorized)
            {
                return null;
            }

            string url = this.GetMethodUrl("/seos/v3/acfs/folders/list");
            if (url == null)
            {
                return null;
            }
            StringBuilder postData = new StringBuilder();
            // The base body ends with "&", so the mode flag appended next becomes its own field
            // without a separator being added first.
            postData.Append("access_token=" + this.AccessToken + "&folderId=0&fields=&offset=0&limit=10000000&order_by=&order_type=asc&filter=&view=all&");
            if (allSubfoldersAndFiles)
            {
                Logger.WriteLine(Severity.FunctionIO, "Get full depth tree (files & folders)");
                // This sets the full-depth flag. The sids entries that follow are appended after
                // it, each starting with "&".
                postData.Append("full_depth=1");
                // i counts only the ids that were accepted, so the sids indexes stay consecutive.
                // For example, ids "12", "abc", "40" give sids[0]=12&sids[1]=40, and "abc" is
                // skipped because int.TryParse rejects it.
                var i = 0;
                foreach (var id in FoldersToSync.FoldersIdsToSync())
                {
                    if (!int.TryParse(id, out _))
                        continue;
                    postData.AppendFormat("&sids[{0}]={1}", i, id);
                    i++;
                }

                // The full-tree hash is sent only in full-depth mode and the top-level hash only
                // in top-level mode, so the two modes keep their own hash values.
                if (!string.IsNullOrWhiteSpace(_fullListCallHash))
                    postData.AppendFormat("&result_hash={0}", _fullListCallHash);
            }
            else
            {
                Logger.WriteLine(Severity.FunctionIO, "Get top folders");
                postData.Append("top_level=1");
                if (!string.IsNullOrWhiteSpace(_topLevelListCallHash))
                    postData.AppendFormat("&result_hash={0}", _topLevelListCallHash);
            }
            try
            {
                var webRequest = CreateAndSetUpHttpWebRequest(url, "", "POST", null, null);

                using (var outStream = webRequest.GetRequestStream())
                {
                    // Write multipart data to output stream
                    var writer = new BinaryWriter(outStream);
                    var encoding = new UTF8Encoding();
                    // The bytes are taken before the token is masked in the builder, so the
                    // masking affects only the log line.
                    var postBytes = encoding.GetBytes(postData.ToString());
                    writer.Write(postBytes);
                    Logger.WriteLine(Severity.PartialInformation, "Request body: " + postData.Replace(AccessToken, "XXXX"));
                    writer.Close();
                }

                // Get the response.
                response = await webRequest.GetResponseAsync(cancellationToken);
                if (response != null)
                    Logger.WriteLine(Severity.PartialInformation, string.Format("Response StatusCode - {0} Response Description - {1} ", response.StatusCode, response.StatusDescription));
            }
            catch (WebException webException)
            {
                // Once the exception is handled, response stays null and null is returned.
                HandleWebException(webException, true);
            }

            return response;
        }
        /// <summary>
        /// Sends one API call as a URL-encoded POST and turns the reply into an OperationResult.
        /// Reflection reads the attributed fields and properties of parameters to build the body. A
        /// Content-Disposition header with an attachment field makes the method stream the body to
        /// the file named by the parameters. Any other reply is read as JSON. Every exception is
        /// caught and logged, including the argument checks, so failures show up as a null result
        /// or as the error value in the result.
        /// </summary>
        public async Task<OperationResult<TResultType>> Execute<TParameterType, TResultType>(Gallerel.Sync.V3Api.InternalInterfaces.IGallerelAPIv2 sender, Uri uri, TParameterType parameters, CancellationToken cancellationToken, bool checkFileSize = false, IProgress<int> progressProvider = null)
            where TParameterType : class
            where TResultType : class, new()
        {
            // result stays null unless a reply is parsed, so any early exit or caught exception
            // gives the caller null.
            OperationResult<TResultType> result = null;

            try
            {
                // These ArgumentNullExceptions are thrown inside the outer try, so the outer catch
                // logs them and the method returns null; callers never see them.
                if (sender == null)
                {
                    throw new ArgumentNullException("sender");
                }
                if (uri == null)
                {
                    throw new ArgumentNullException("uri");
                }
                if (parameters == null)
                {
                    throw new ArgumentNullException("parameters");
                }
                try
                {
                    // configure the HttpWebRequest object
                    HttpWebRequest webRequest = this.CreateAndSetUpHttpWebRequest(uri.ToString(), "", "POST");
                    // JSON is requested because the non-attachment branch parses the reply text as
                    // JSON.
                    webRequest.Accept = "application/json";

                    //Sync Client: Extremely slow downloads
                    if (typeof(TResultType) == typeof(Download))
                    {
                        // Download calls get an unlimited timeout, a kept-alive connection and
                        // gzip/deflate decompression, so long file transfers are not cut off by
                        // the default timeout.
                        webRequest.Timeout = Int32.MaxValue;
                        webRequest.KeepAlive = true;
                        webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    }

                    // The token is always the first pair in the body. A parameter member also
                    // named access_token would make Add throw because the key already exists, and
                    // that exception is caught and logged like any other.
                    Dictionary<string, string> postData = new Dictionary<string, string>() { { "access_token", AccessToken } };

                    // Properties and fields are both visited. Only members with at least one
                    // custom attribute are sent, so a member with no attributes is never part of
                    // the body.
                    foreach (var member in parameters.GetType().GetProperties().Union<MemberInfo>(parameters.GetType().GetFields()))
                    {
                        var customAttributes = member.GetCustomAttributes(true);
                        if (customAttributes.Any())
                        {
                            object value = null;

                            // The value is read through InvokeMember on the declared name. value
                            // stays null for any other member type.
                            switch (member.MemberType)
                            {
                                case MemberTypes.Field:
                                    value = parameters.GetType().InvokeMember(member.Name, BindingFlags.GetField, null, parameters, new object[0]);
                                    break;
                                case MemberTypes.Property:
                                    value = parameters.GetType().InvokeMember(member.Name, BindingFlags.GetProperty, null, parameters, new object[0]);
                                    break;
                            }

                            var currentValue = value;
                            var optional = customAttributes.Where((object attribute) => attribute is Optional).SingleOrDefault();

                            // When the value is null, a member without Optional is left out of the
                            // body. An Optional member takes its DefaultValue. An Optional member
                            // with no DefaultValue throws, which the outer catch logs, and the
                            // method returns null without sending anything.
                            if (currentValue == null)
                            {
                                if (optional == null)
                                {
                                    continue;
                                }
                                var defaultValue = customAttributes.Where((object attribute) => attribute is DefaultValue).SingleOrDefault() as DefaultValue;
                                if (defaultValue != null)
                                {
                                    currentValue = defaultValue.Value;
                                }
                                else
                                {
                                    throw new ArgumentNullException(member.Name, "is mandatory for operation execution");
                                }
                            }
                            else
                            {
                                // An Optional member holding an empty collection also throws, so
                                // the request is dropped before it is sent.
                                if (optional != null && currentValue is ICollection && (currentValue as ICollection).Count == 0)
                                {
                                    throw new ArgumentNullException(member.Name, "is mandatory for operation execution");
                                }

                                var emptyValue = customAttributes.Where((object attribute) => attribute is EmptyValue).SingleOrDefault();

                                // With EmptyValue present, a value equal to the DefaultValue by
                                // the == test on object is left out of the body. Without
                                // EmptyValue the value is always sent.
                                if (emptyValue != null)
                                {
                                    var defaultValue = customAttributes.Where((object attribute) => attribute is DefaultValue).SingleOrDefault() as DefaultValue;
                                    if (defaultValue != null && defaultValue.Value == currentValue)
                                    {
                                        // ignore
                                        continue;
                                    }
                                }
                            }

                            // Members with AllowListValue are never written to the body by this
                            // method, whatever their value.
                            var avp = customAttributes.Where((object attribute) => attribute is AllowListValue).SingleOrDefault();

                            if (avp == null)
                            {
                                if (currentValue is YesNoValue)
                                {
                                    // A YesNoValue is sent as its underlying integer rather than
                                    // its name.
                                    currentValue = (int)currentValue;
                                }

                                if (currentValue is List<string>)
                                {
                                    // A list of strings is sent as one comma-joined value:
                                    // ["a","b","c"] gives "a,b,c". An empty list gives an empty
                                    // string.
                                    var jointValue = string.Empty;
                                    (currentValue as List<string>).ForEach(listValue => jointValue += listValue + ",");
                                    currentValue = jointValue.TrimEnd(',');
                                }

                                var b64encode = customAttributes.Where((object attribute) => attribute is Base64Encode).SingleOrDefault() != null;
                                // Base64Encode applies only to string values, and only strings are
                                // UTF-8 encoded before Base64. Every other value goes through
                                // ToString, so a converted YesNoValue of 1 is sent as "1".
                                var value_ = currentValue is string && b64encode ? System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(currentValue as string)) : currentValue.ToString();
                                postData.Add(member.Name, value_);
                            }
                        }
                    }

                    using (var outStream = webRequest.GetRequestStream())
                    {
                        // write multipart data to output stream
                        using (var writer = new BinaryWriter(outStream))
                        {
                            // Only the log is affected here. access_token is never logged, and
                            // password, client_secret and refresh_token are logged as XXXX. The
                            // full body is then written once as a query string.
                            foreach (var keyValuePair in postData)
                            {
                                var parameterLog = keyValuePair.Key + "=";
                                if (keyValuePair.Key != "access_token")
                                {
                                    var isSecret = keyValuePair.Key == "password" || keyValuePair.Key == "client_secret" || keyValuePair.Key == "refresh_token";
                                    Logger.WriteLine(Severity.PartialInformation, parameterLog + (isSecret ? "XXXX" : keyValuePair.Value));
                                }
                            }

                            // Disposing the writer also closes the request stream, which must
                            // happen before GetResponseAsync sends the request.
                            writer.Write(Encoding.UTF8.GetBytes(postData.ToQueryString()));
                        }
                    }

                    Logger.WriteLine(Severity.PartialInformation, "posting to " + uri);
                    // Get the response.
                    HttpWebResponse response = await webRequest.GetResponseAsync(cancellationToken);
                    try
                    {
                        // A null response is logged and gives a null result. The finally below
                        // then has nothing to close.
                        if (response == null)
                        {
                            Logger.WriteLine(Severity.PartialInformation, "GetResponseAsync == null");
                            return null;
                        }
                        var responseDescription = string.Concat(response.StatusCode, ", ", response.StatusDescription);
                        Logger.WriteLine(Severity.PartialInformation, "response to upload: " + responseDescription);

                        // Get the response stream.
                        using (var responseStream = response.GetResponseStream())
                        {
                            if (responseStream != null)
                            {
                                using (var reader = new StreamReader(responseStream))
                                {
                                    try
                                    {
                                        // The header is split on "; " and the fields are matched
                                        // exactly. "attachment; filename=\"a.jpg\"" yields the
                                        // field "attachment" and takes the download path. "inline;
                                        // ..." or "attachment;filename=..." without the space
                                        // falls through to JSON parsing.
                                        string contentDisposition = response.Headers["Content-Disposition"];
                                        string[] contentDispositionFields = !string.IsNullOrEmpty(contentDisposition) ? contentDisposition.Split(new string[] { "; " }, StringSplitOptions.None) : null;
                                        if (contentDispositionFields != null && contentDispositionFields.Contains("attachment"))
                                        {
                                            // Is a file as an attachment!
                                            result = new OperationResult<TResultType>() { payload = Activator.CreateInstance<TResultType>() };

                                            var parametersAsAttachmentDetails = result.payload as IAttachmentDetails;
                                            var parametersAsAttachmentLocation = parameters as IAttachmentLocation;
                                            if (parametersAsAttachmentLocation != null && parametersAsAttachmentDetails != null)
                                            {
                                                var fullPath = parametersAsAttachmentLocation.Path;

                                                FileInfo finfo = new FileInfo(fullPath);

                                                // Missing parent folders are created first so that
                                                // FileMode.Create can open the target path.
                                                // FileMode.Create overwrites an existing file.
                                                if (!string.IsNullOrWhiteSpace(finfo.DirectoryName) && !Directory.Exists(finfo.DirectoryName))
                                                {
                                                    Directory.CreateDirectory(finfo.DirectoryName);
                                                }

                                                var inStream = new BinaryReader(responseStream);

                                                var outFile = new FileStream(fullPath, FileMode.Create);
                                                var outWrite = new BinaryWriter(outFile);

                                                // The payload reports the folder, the file name and
                                                // the full path of the written file, taken from
                                                // FileInfo instead of from the server's header.
                                                parametersAsAttachmentDetails.Path = finfo.DirectoryName;
                                                parametersAsAttachmentDetails.Name = finfo.Name;
                                                parametersAsAttachmentDetails.FullPath = finfo.FullName;

                                                int percentComplete = 0, previousPercentComplete = 0;
                                                long totalReadBytes = 0L;
                                                // The expected size comes from the parameters, not
                                                // from the response. It is the divisor for progress
                                                // and the target for the size check.
                                                long fileSize = parametersAsAttachmentLocation.Size;

                                                // error starts at 0 and becomes -1 only if reading
                                                // or writing throws. A cancelled download keeps
                                                // error 0.
                                                result.error = 0;
                                                try
                                                {
                                                    while (true)
                                                    {
                                                        // The body is read in chunks of up to 10000 bytes
                                                        // until a read returns nothing.
                                                        var bytesRead = inStream.ReadBytes(10000);
                                                        if (bytesRead.Length <= 0)
                                                            break;
                                                        // Cancellation is checked after a chunk is read but
                                                        // before it is written. The loop stops, the file
                                                        // keeps only the bytes written so far, and the size
                                                        // check below is skipped.
                                                        if (cancellationToken.IsCancellationRequested)
                                                        {
                                                            Logger.WriteLine(Severity.FunctionIO, string.Format("Stop Requested during downloading on the file: {0}", fullPath));
                                                            break;
                                                        }

                                                        outWrite.Write(bytesRead);
                                                        if (progressProvider != null)
                                                        {
                                                            totalReadBytes += bytesRead.Length;
                                                            // With fileSize 250000 and three full chunks read,
                                                            // totalReadBytes is 30000 and percentComplete is
                                                            // 100*30000/250000 = 12. With a fileSize of 0 or
                                                            // less the percentage stays 0 and nothing is
                                                            // reported.
                                                            if (fileSize > 0)
                                                                percentComplete = (int)(100 * totalReadBytes / fileSize);

                                                            // Progress is reported only when the whole-number
                                                            // percentage changes, so 10000-byte chunks of a
                                                            // large file produce one report per percent, not one
                                                            // per chunk.
                                                            if (previousPercentComplete != percentComplete)
                                                            {
                                                                previousPercentComplete = percentComplete;
                                                                // it seems 100 is too much. We report 99 until file really stored.

                                                                if (percentComplete <= 99)
                                                                    progressProvider.Report(percentComplete);
                                                            }
                                                        }

                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logger.LogException(ex, "Error downloading file: " + fullPath);
                                                    // The exception is logged and turned into error -1
                                                    // instead of being thrown again, so the caller still
                                                    // gets a result, and the finally block closes the
                                                    // streams.
                                                    result.error = -1;
                                                }
                                                finally
                                                {
                                                    // Close streams
                                                    outWrite.Close();
                                                    // The writer, the file and the reader are closed in
                                                    // finally so the file handle is released on success,
                                                    // failure and cancellation. The caller can then open
                                                    // the file at once.
                                                    outFile.Close();
                                                    inStream.Close();
                                                }
                                                //check if total file size downloaded.
                                                if (checkFileSize && !cancellationToken.IsCancellationRequested)
                                                {
                                                    // The size check only logs its outcome. It does not
                                                    // change result.error or remove the file.
                                                    if (totalReadBytes == fileSize)
                                                    {
                                                        Logger.WriteLine(Severity.PartialInformation, "Downloading Success for file: " + fullPath);
                                                    }
                                                    else
                                                    {
                                                        Logger.WriteLine(Severity.Error, String.Format("Error downloading file: '{0}'! totalReadBytes {1} != fileSize {2} ", fullPath, totalReadBytes, fileSize));
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Display the content.
                                            var text = reader.ReadToEnd();

                                            // The whole reply text is logged together with the
                                            // parameter type before it is parsed.
                                            Logger.WriteLine(Severity.PartialInformation, string.Format("Response in Execute with parameters {0}: ", parameters.GetType()) + text);

                                            // An ErrorPayload call is checked early. An "error"
                                            // value of 0 returns a result with error 0 and no
                                            // payload. A non-zero value is passed to
                                            // CheckAndHandleErrorInResponse, and the code then
                                            // goes on to the normal deserialization below.
                                            if (typeof(TResultType) == typeof(ErrorPayload))
                                            {
                                                var jobject = JsonConvert.DeserializeObject(text, JsonHelper.Settings) as JObject;
                                                if (jobject != null)
                                                {
                                                    var parsed_errorcode = jobject["error"];
                                                    if (parsed_errorcode != null)
                                                    {
                                                        // The int conversion throws if "error" is not
                                                        // numeric. The surrounding catch logs that, and
                                                        // result stays null.
                                                        var errorcode = (int)parsed_errorcode;
                                                        if (errorcode == 0)
                                                        {
                                                            result = new OperationResult<TResultType>() { error = 0 };
                                                            return result;
                                                        }

                                                        CheckAndHandleErrorInResponse(text, true, false);
                                                    }
                                                }
                                            }

                                            // Every non-attachment reply, including a non-zero
                                            // ErrorPayload reply, is deserialized into
                                            // OperationResult<TResultType> using the shared JSON
                                            // settings.
                                            result = JsonConvert.DeserializeObject<OperationResult<TResultType>>(text, JsonHelper.Settings);
                                            if (result != null)
                                            {
                                                // For JArray results with error 0 the payload is
                                                // cleared, so callers receive only the error value.
                                                if (typeof(TResultType) == typeof(JArray) && result.error == 0)
                                                {
                                                    // JArray provides some other error messages with error=0 but payload is not set.
                                                    result.payload = null;
                                                }

                                                if (result.HasError())
                                                {
                                                    // HasError decides whether the reply is passed to
                                                    // error handling, where message, error code and
                                                    // sync_safe are pulled from the text and given to
                                                    // DisplayApiError. The parsed result is still
                                                    // returned to the caller.
                                                    CheckAndHandleErrorInResponse(text, true, out string message, out int error, out bool sync_safe);
                                                    DisplayApiError(error.ToString(), message, sync_safe);
                                                }

                                                if (result.payload != null)
                                                {
                                                    // Base64DecodeFields receives the declared result
                                                    // type along with the payload instance, so fields
                                                    // are decoded as that type describes them.
                                                    Base64DecodeFields(typeof(TResultType), result.payload);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Parsing or file errors here are only logged. result
                                        // keeps whatever was assigned before the failure, which
                                        // can be null or a partly filled download result.
                                        Logger.LogException(ex, "");
                                    }
                                    finally
                                    {
                                        reader.Close();
                                    }
                                }
                            }

                            // The stream is closed explicitly as well as by the using block, and
                            // the reader in finally closes it too.
                            responseStream.Close();
                        }
                        // Close the response.
                    }
                    finally
                    {
                        // The response is closed in finally even when an early return or an
                        // exception leaves the parsing block, so the connection is released on
                        // every path.
                        if (response != null)
                            response.Close();
                    }
                }
                catch (WebException webException)
                {
                    // A WebException from sending or receiving is passed to HandleWebException
                    // with false, and the method returns null.
                    HandleWebException(webException, false);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "");
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers the argument checks and anything thrown outside the inner
                // try. Each exception is logged and none is thrown to the caller.
                Logger.LogException(ex, "");
            }
            return result;
        }

        #endregion public methods
    }
}
