/*
 * Runs a local HTTPS endpoint that lets a caller open server files in a desktop application, poll
 * their editing progress and query supported applications. Start loads a certificate and starts a
 * SecureTcpListener with SendResponse as its callback, and SendResponse routes each request by
 * endpoint name and HTTP method to a handler that returns JSON, or null for a bad request.
 * HandleOpen registers each accepted file in _documents, keyed by host and file id, and hands it
 * to ApplicationLauncher. Entries leave the map through RemoveDocument when the launcher or the
 * file data raise their events. _documents is guarded by _documentsLock, while the logger,
 * strings, server facade and events live in the static Components and DesktopEditEventAggregator
 * holders that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Gallerel.DesktopEdit.DataModels;
using Gallerel.DesktopEdit.Extensions;
using Gallerel.DesktopEdit.UtilityModels;
using Gallerel.DesktopEdit.Utilities;
using Gallerel.L10N.StringRepository.Resources.DesktopEdit;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit
{
    /// <summary>
    /// Requests reach this class only through SendResponse, so every handler runs on whatever
    /// thread the listener uses for the callback.
    /// </summary>
    public class DesktopEditProvider : IDesktopEditProvider

    {
        private readonly ApplicationLauncher _applicationLauncher;
        /// <summary>
        /// Endpoint names map to their handler and the one HTTP method that handler accepts;
        /// lookups use the dictionary's default comparer, so names must match exactly, including
        /// case.
        /// </summary>
        private readonly Dictionary<string, EndpointHandler> _endpointHandlerMap;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Taken by HandleOpen, HandleProgress and RemoveDocument around every read or write of
        /// _documents.
        /// </summary>
        private readonly object _documentsLock = new object();
        /// <summary>
        /// Holds one entry per open file, keyed by Path.Combine(host, fileId); a new open of the
        /// same key replaces the previous entry.
        /// </summary>
        private readonly Dictionary<string, DesktopEditFileData> _documents = new Dictionary<string, DesktopEditFileData>();
        /// <summary>
        /// Holds the running listener; Stop sets it to null so that a second Stop only logs.
        /// </summary>
        private SecureTcpListener _secureTcpListener;

        #region Events

        /// <summary>
        /// Each event only forwards its add and remove to a static event on
        /// DesktopEditEventAggregator, so subscribers are shared by every provider instance rather
        /// than held per object.
        /// </summary>
        public event Action<string, string> CustomErrorOccurred
        {
            add => DesktopEditEventAggregator.CustomErrorOccurred += value;
            remove => DesktopEditEventAggregator.CustomErrorOccurred -= value;
        }

        public event Action<string> ErrorOccurred
        {
            add => DesktopEditEventAggregator.ErrorOccurred += value;
            remove => DesktopEditEventAggregator.ErrorOccurred -= value;
        }

        public event Action<string, Severity> NotificationRequested
        {
            add => DesktopEditEventAggregator.NotificationRequested += value;
            remove => DesktopEditEventAggregator.NotificationRequested -= value;
        }

        public event Action<string> ActivityLogRequested
        {
            add => DesktopEditEventAggregator.ActivityLogRequested += value;
            remove => DesktopEditEventAggregator.ActivityLogRequested -= value;
        }

        public event Func<string> ClientHostRequested
        {
            add => DesktopEditEventAggregator.ClientHostRequested += value;
            remove => DesktopEditEventAggregator.ClientHostRequested -= value;
        }

        #endregion Events

        /// <summary>
        /// Writes the logger, strings and server facade into the static Components holder, so
        /// constructing another provider replaces them for all code that reads Components.
        /// </summary>
        public DesktopEditProvider(IServerFacade serverFacade, ILogger logger, IBrandableStrings brandableStrings,
            IConfiguration configuration)
        {
            Components.Logger = logger;
            Components.BrandableStrings = brandableStrings;
            Components.ServerFacade=serverFacade;
            _configuration = configuration;
            _applicationLauncher = new ApplicationLauncher();
            // Both launcher events drop the file from _documents, so a later open of the same file
            // goes through HandleNewStart with no existing entry.
            _applicationLauncher.ApplicationClosed += RemoveDocument;
            _applicationLauncher.HostnameMismatchOccurred += RemoveDocument;

            // The four entries are the only endpoints served; any other name or method falls
            // through to the 404 in SendResponse.
            _endpointHandlerMap = new Dictionary<string, EndpointHandler>()
            {
                {
                    "open",
                    new EndpointHandler(HandleOpen, "POST")
                },

                //Will give the download/upload progress information of a file
                {
                    "progress",
                    new EndpointHandler(HandleProgress, "GET")
                },

                //Will give the names of the application available to handle a file with a specific extension
                {
                    "application",
                    new EndpointHandler(HandleApplication, "GET")
                },

                {
                    "status",
                    new EndpointHandler(HandleStatus, "GET")
                }
            };
        }

        /// <summary>
        /// Calling Start twice is allowed: the old listener is stopped before a new one is created
        /// and assigned.
        /// </summary>
        public void Start()
        {
            ApplicationLauncher.SetupWorkingDirectory();
            if (_secureTcpListener != null)
            {
                _secureTcpListener.StopListening();
            }

            Components.Logger.WriteLine(Severity.INFO, "Starting Local webservice ...");

            // Every failure here, including certificate loading and listener start, is logged and
            // swallowed, so Start never throws to its caller.
            try
            {
                var fileBytes = CertificateHelper.LoadCertificate();
                // When the certificate bytes are null, no new listener is created and
                // _secureTcpListener keeps its previous value.
                if (fileBytes != null)
                {
                    var certificate = new X509Certificate2(fileBytes, "CERTIFICATE_PASSWORD_PLACEHOLDER");

                    // SendResponse is passed as the request callback, which wires every incoming
                    // request into the endpoint map.
                    _secureTcpListener = new SecureTcpListener(34567, certificate, SendResponse, _configuration);
                    _secureTcpListener.StartListening();

                    Components.Logger.WriteLine(Severity.DEBUG, "Local webservice started.");
                }
                else
                {
                    Components.Logger.WriteLine(Severity.ERROR, "Local webservice cannot be started, certificate is not successfully loaded.");
                }
            }
            catch (Exception ex)
            {
                Components.Logger.LogException(ex, "Web Server Exception: ");
            }
        }

        /// <summary>
        /// Stop is idempotent: with no listener it only logs, and after stopping it clears the
        /// field.
        /// </summary>
        public void Stop()
        {
            ApplicationLauncher.SetupWorkingDirectory();

            if (_secureTcpListener != null)
            {
                Components.Logger.WriteLine(Severity.INFO, "Stopping Local webservice ...");

                _secureTcpListener.StopListening();
                _secureTcpListener = null;

                Components.Logger.WriteLine(Severity.DEBUG, "Local webservice stopped.");
            }
            else
            {
                Components.Logger.WriteLine(Severity.INFO, "Local webservice already stopped or never started.");
            }
        }

        /// <summary>
        /// Calls ForceClose on every tracked file without taking _documentsLock.
        /// </summary>
        public void ForceClose()
        {
            // The loop runs over a copy, so entries that RemoveDocument takes out of _documents
            // during a file's ForceClose do not break the enumeration.
            var localDoc = new Dictionary<string, DesktopEditFileData>(_documents);

            foreach (var kv in localDoc)
            {
                kv.Value.ForceClose();
            }
        }

        public void HandleChangedConnection(bool isConnectionPresent)
        {
            DesktopEditEventAggregator.HandleChangedConnection(isConnectionPresent);
        }

        /// <summary>
        /// Status rules: an unknown endpoint or a wrong method gives 404 with null content; a
        /// handler that throws or returns null or empty gives 400; any other content gives 200.
        /// </summary>
        internal HttpResponse SendResponse(HttpRequestData request)
        {
            var response = new HttpResponse()
            {
                StatusCode = (int) HttpStatusCode.NotFound,
                Content = null
            };

            Components.Logger.WriteLine(Severity.INFO, "Recieved Request ...");

            if (_endpointHandlerMap.ContainsKey(request.Endpoint))
            {
                var handlerEntry = _endpointHandlerMap[request.Endpoint];
                // string.Equals is an ordinal, case-sensitive comparison, so "post" would not
                // match "POST" and the request stays 404.
                if (handlerEntry.HttpMethod.Equals(request.HttpMethod))
                {
                    Components.Logger.WriteLine(Severity.INFO, "Processing Request ...");

                    try
                    {
                        // A handler exception leaves Content null, which the status check below
                        // turns into a 400.
                        response.Content =handlerEntry.Handler.Invoke(request.Parameter);
                    }
                    catch (Exception ex)
                    {
                        Components.Logger.LogException(ex, "");
                    }

                    response.StatusCode = string.IsNullOrEmpty(response.Content)
                        ? (int) HttpStatusCode.BadRequest
                        : (int) HttpStatusCode.OK;

                    Components.Logger.WriteLine(Severity.INFO, "Request Processed.");
                }
            }

            return response;
        }

        #region Network Requests Handlers

        /// <summary>
        /// Returns JSON for LaunchApp, or null (which becomes 400) when host, token or file id is
        /// missing.
        /// </summary>
        private string HandleOpen(NameValueCollection query)
        {
            //Convert the request query (Key Value pair) to strongly typed object
            RequestOpen requestData = query.ConvertToStronglyType<RequestOpen>();
            // A missing transaction id is allowed; only these three fields are required.
            if (string.IsNullOrEmpty(requestData.Host) ||
                string.IsNullOrEmpty(requestData.Token) ||
                string.IsNullOrEmpty(requestData.FileId))
            {
                return null;
            }

            // For example, host "h" and file id "7" give the key "h\7" on Windows; HandleProgress
            // and RemoveDocument build the same key the same way.
            var fileKey = Path.Combine(requestData.Host, requestData.FileId);

            var fileData = new DesktopEditFileData(requestData.Host,
                requestData.Token,
                requestData.FileId,requestData.TransactionId);
            fileData.Validate();

            // When validation fails, nothing is stored or launched, and Success is computed from
            // whatever Status the unvalidated data has.
            if (fileData.IsValid)
            {
                lock (_documentsLock)
                {
                    //Get the exisitng item
                    if (_documents.ContainsKey(fileKey))
                    {
                        // An entry without a local path is replaced at once, because no local file
                        // exists to check.
                        var existingData = _documents[fileKey];
                        //start the new file (request)
                        if (string.IsNullOrEmpty(existingData.LocalPath))
                        {
                            // The old entry is unsubscribed before it is replaced, so it can no
                            // longer remove the new entry through RemoveFileFromListEvent.
                            _documents[fileKey].RemoveFileFromListEvent -= RemoveDocument;
                            HandleNewStart(fileKey, fileData);
                        }
                        else
                        {
                            // The flag is set only when the local file opens for exclusive
                            // writing. A successful open replaces the entry; an IOException keeps
                            // it and reports the file as already opened.
                            var fileInUse = false;

                            //See if we can write to this file. If not, we know it's still being used by the application.
                            try
                            {
                                // Exceptions from File.Open other than IOException, such as
                                // UnauthorizedAccessException, are not caught here and reach
                                // SendResponse, which returns 400.
                                using (var inputStream = File.Open(existingData.LocalPath, FileMode.Open,
                                    FileAccess.Write, FileShare.None))
                                {
                                    fileInUse = true;
                                }
                            }
                            catch (IOException)
                            {
                                // File is in use by another process
                            }

                            // A true flag means the previous session's file was free to open
                            // exclusively, so a new launch proceeds.
                            if (fileInUse)
                            {
                                _documents[fileKey].RemoveFileFromListEvent -= RemoveDocument;
                                HandleNewStart(fileKey, fileData);
                            }
                            else
                            {
                                Components.Logger.WriteLine(Severity.DEBUG,
                                    DesktopEditResource.FileAlreadyOpened);
                                // Shows the user an error naming the local file, in addition to
                                // sending Success = false to the caller.
                                DesktopEditEventAggregator.DisplayError(
                                    string.Format(DesktopEditResource.FileAlreadyOpened, Path.GetFileName(existingData.LocalPath)));
                                return
                                    JsonConvert.SerializeObject(
                                        new LaunchApp()
                                        {
                                            Success = false
                                        });
                            }
                        }
                    }
                    else
                    {
                        // A key not yet tracked always starts a new session.
                        HandleNewStart(fileKey, fileData);
                    }
                }
            }

            //Create the result to pass back to the caller (connector)
            var result = new LaunchApp()
            {
                Success = fileData.Status != DesktopEditFileStatus.Unknown
            };

            //Serialize teh result in JSON format
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Runs with _documentsLock held, because HandleOpen is its only caller. Monitor is
        /// reentrant, so a RemoveDocument raised on this same thread during the launch does not
        /// deadlock, while other threads wait.
        /// </summary>
        private void HandleNewStart(string documentKey, DesktopEditFileData data)
        {
            // Subscribing before the entry is stored and launched means a removal raised by the
            // launch itself can still reach RemoveDocument.
            data.RemoveFileFromListEvent += RemoveDocument;
            _documents[documentKey] = data;
            _applicationLauncher.HandleNewRequest(data);
        }
        

        /// <summary>
        /// Accepts a comma-separated list of file ids and returns a JSON object keyed by file id;
        /// it returns null when the ids or the host are missing.
        /// </summary>
        private string HandleProgress(NameValueCollection query)
        {
            var requestData = query.ConvertToStronglyType<RequestProgress>();

            if (string.IsNullOrEmpty(requestData.FileId) || string.IsNullOrEmpty(requestData.Host))
            {
                return null;
            }

            var progressData = new Dictionary<string, Progress>();
            // Empty parts and duplicates are dropped, so "a,,b,a" yields "a" and "b", and each id
            // gets one entry.
            var fileIds = requestData.FileId.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).Distinct();
            lock (_documentsLock)
            {
                foreach (var fileId in fileIds)
                {
                    var documentKey = Path.Combine(requestData.Host, fileId);
                    if (_documents.TryGetValue(documentKey, out var fileData))
                    {
                        // Every listed status counts as still editing; any other status, or no
                        // tracked entry, reports false.
                        var inProgress = (fileData.Status == DesktopEditFileStatus.Created ||
                         fileData.Status == DesktopEditFileStatus.Downloaded ||
                         fileData.Status == DesktopEditFileStatus.Downloading ||
                         fileData.Status == DesktopEditFileStatus.Editing ||
                         fileData.Status == DesktopEditFileStatus.Saving ||
                         fileData.Status == DesktopEditFileStatus.Uploaded ||
                         fileData.Status == DesktopEditFileStatus.Uploading);

                        long? lastModified = null;
                        // DateTime.MinValue marks a file that was never uploaded, which is
                        // reported as a null LastModified.
                        if (fileData.LastUploadedTime != DateTime.MinValue)
                        {
                            lastModified = fileData.LastUploadedTime.ToUnixTimestamp();
                        }

                        // Keyed by the stored FileId, while the untracked branch uses the
                        // requested id.
                        progressData.Add(fileData.FileId, new Progress()
                        {
                            FileId = fileId,
                            IsEditing = inProgress,
                            LastModified = lastModified
                        });
                    }
                    else
                    {
                        progressData.Add(fileId, new Progress()
                        {
                            FileId = fileId,
                            IsEditing = false,
                            LastModified = null
                        });
                    }
                }
            }

            //Serialize teh result in JSON format
            return JsonConvert.SerializeObject(progressData);
        }

        /// <summary>
        /// Raised by the launcher and by file data; it removes whatever entry is stored under the
        /// data's host and file id.
        /// </summary>
        private void RemoveDocument(DesktopEditFileData data)
        {
            lock (_documentsLock)
            {
                // Null data and keys that are no longer tracked are ignored, so repeated removals
                // are harmless.
                if (data != null)
                {
                    var documentKey = Path.Combine(data.Host, data.FileId);
                    if (_documents.ContainsKey(documentKey))
                    {
                        // Unsubscribing here keeps a later event from the same data from reaching
                        // RemoveDocument again.
                        data.RemoveFileFromListEvent -= RemoveDocument;
                        _documents.Remove(documentKey);
                    }
                }
            }
        }

        /// <summary>
        /// Returns JSON mapping the lowercased extension to a program name, or to null when the
        /// extension is unsupported or no name was resolved.
        /// </summary>
        private static string HandleApplication(NameValueCollection query)
        {
            var requestData = query.ConvertToStronglyType<RequestApplication>();
            // A request without an extension throws here, and SendResponse turns that into a 400.
            var extension = requestData.Extension.ToLower();
            var application = new Application();

            // For ".DOCX": this line sees ".docx", IsSupportedExtension trims the dot and matches
            // docx, and the name comes from the registry key "Word.Application". The key added
            // below keeps the dot.
            var extensionType = extension.IsSupportedExtension(out var defaultApplicationName);
            if (extensionType == StringExtensions.SupportedExtension.unknown ||
                string.IsNullOrEmpty(defaultApplicationName))
            {
                defaultApplicationName = null;
            }

            application.Add(extension, defaultApplicationName);

            return JsonConvert.SerializeObject(application);
        }

        /// <summary>
        /// Parameters are ignored; any GET returns the same body with Running set to true.
        /// </summary>
        private static string HandleStatus(NameValueCollection parameters)
        {
            // 1f formatted with the invariant culture is "1", so the version string does not
            // depend on the machine's locale.
            return JsonConvert.SerializeObject(new Status()
            {
                Version = 1f.ToString(CultureInfo.InvariantCulture),
                Running = true
            });
        }

        #endregion
    }
}
