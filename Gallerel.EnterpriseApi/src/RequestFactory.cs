/*
 * Builds HttpWebRequest objects for a REST API from RequestData models, through one lazily created
 * shared instance. Initialize sets process-wide connection settings, the proxy choice and a bearer
 * Authorization header, and it must run before CreateRequest because the headers and the logger
 * are only set there. CreateRequest then takes each request through proxy setup, common headers
 * and a switch on RequestType that sets the HTTP method and writes any body. JSON bodies are
 * serialized in one write, while file uploads stream the file in 8 KB chunks and report percentage
 * progress.
 */
using Gallerel.EnterpriseApi.Utilities.UtilityModels;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Gallerel.EnterpriseApi
{
    internal class RequestFactory
    {
        #region Fields

        /// <summary>
        /// Null means each request keeps its own default proxy; Manual stores a configured
        /// WebProxy, and Direct stores one with no address.
        /// </summary>
        private IWebProxy _proxy;
        /// <summary>
        /// Read only when _proxy is null, and set only for the Default proxy type when UseAuth is
        /// on.
        /// </summary>
        private ICredentials _defaultProxyCredentials;
        /// <summary>
        /// Holds the Authorization header and is assigned as the Headers of every request built
        /// here.
        /// </summary>
        private WebHeaderCollection _commonHeaders;
        /// <summary>
        /// Used by WriteFileAsync for its start and finish messages, so uploads need Initialize to
        /// have run first.
        /// </summary>
        private ILogger _logger;

        #endregion Fields

        #region Construction

        /// <summary>
        /// Lazy's default thread-safe mode runs the factory once, even when several threads read
        /// Instance at the same time.
        /// </summary>
        private static readonly Lazy<RequestFactory> LazyInstance = new Lazy<RequestFactory>(
            () => new RequestFactory());

        /// <summary>
        /// The constructor is public, so other instances can exist beside Instance, and each needs
        /// its own Initialize call.
        /// </summary>
        public RequestFactory()
        {
        }

        internal static RequestFactory Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        /// <summary>
        /// A null proxy leaves the proxy fields as they were; a later call replaces the headers and
        /// the logger.
        /// </summary>
        internal void Initialize(InternetProxy proxy, string accessToken, ILogger logger)
        {
            // These ServicePointManager settings are process-wide; request bodies are sent without
            // first waiting for a 100 Continue reply.
            ServicePointManager.Expect100Continue = false;
            // Raises the per-host cap on concurrent connections for every HttpWebRequest in the
            // process.
            ServicePointManager.DefaultConnectionLimit = 999;
            InitializeProxy(proxy);
            // A token "abc" gives the header value "Bearer abc".
            _commonHeaders = new WebHeaderCollection { { HttpRequestHeader.Authorization, $"Bearer {accessToken}" } };
            _logger = logger;
        }

        #endregion Construction

        /// <summary>
        /// Creates a request.
        /// </summary>
        /// <param name="requestData">The request data.</param>
        /// <returns>The instance.</returns>
        internal async Task<HttpWebRequest> CreateRequest(RequestData requestData)
        {
            //given the base uri and the end point
            var request = WebRequest.CreateHttp(requestData.Uri);
            // A manual or direct proxy replaces the request's proxy; otherwise, default-proxy credentials go
            // on the proxy the request already has.
            if (_proxy != null)
            {
                request.Proxy = _proxy;
            }
            else if (_defaultProxyCredentials != null)
            {
                request.Proxy.Credentials = _defaultProxyCredentials;
            }

            //Set necessary headers
            request.Headers = _commonHeaders;
            request.Headers.Add("X-Gallerel-Version", requestData.ApiVersion);
            request.Accept = "application/json";
            request.UserAgent = "bridafen/1 (WindowsClient)";
            request.KeepAlive = true;
            // PostBytes sets its method inside WriteFileAsync; Delete, Patch and Get send no body.
            switch (requestData.RequestType)
            {
                //PostFile
                case RequestType.PostBytes:
                    // The RequestType must match the subclass: PostBytes with a plain RequestData
                    // throws InvalidCastException here.
                    await WriteFileAsync(request, (FileRequestData)requestData);
                    break;
                //Delete
                case RequestType.Delete:
                    request.Method = HttpMethod.Delete.ToString();
                    break;
                //Put
                case RequestType.Put:
                    request.Method = HttpMethod.Put.ToString();
                    // Put and PostJson both need a PostRequestData and write the body before the
                    // request is returned.
                    await WriteJsonRequestBodyAsync(request, (PostRequestData)requestData);
                    break;
                case RequestType.Patch:
                    request.Method = "PATCH";
                    break;
                //Get
                case RequestType.Get:
                    request.Method = HttpMethod.Get.ToString();
                    break;
                //PostJSON
                case RequestType.PostJson:
                    request.Method = HttpMethod.Post.ToString();
                    await WriteJsonRequestBodyAsync(request, (PostRequestData)requestData);
                    break;
                default:
                    // Any value outside the listed cases stops request creation.
                    throw new ArgumentOutOfRangeException();
            }

            // For body-carrying types the body has already been written, so the caller only has to
            // read the response.
            return request;
        }

        /// <summary>
        /// Initializes the proxy.
        /// </summary>
        /// <param name="proxy">The proxy.</param>
        private void InitializeProxy(InternetProxy proxy)
        {
            //if the user has set custom proxy details
            if (proxy != null)
            {
                switch (proxy.Type)
                {
                    case ProxyType.Manual:
                        {
                            var url = new Uri(proxy.ProtocolType + "://" + proxy.Address + ":" + proxy.Port);
                            Console.WriteLine(url.Host);
                            Console.WriteLine(url.Port);
                            // Requests to local addresses skip this proxy.
                            _proxy = new System.Net.WebProxy(url) { BypassProxyOnLocal = true };
                            if (proxy.UseAuth)
                            {
                                _proxy.Credentials = new System.Net.NetworkCredential(proxy.UserName, proxy.Password);
                            }
                            break;
                        }
                    case ProxyType.Direct:
                        // Direct uses an empty proxy and clears _defaultProxyCredentials, so no
                        // earlier proxy setting remains.
                        _proxy = new System.Net.WebProxy();
                        _defaultProxyCredentials = null;
                        break;
                    case ProxyType.Default:
                        //use default proxy with given credentials
                        _proxy = null;
                        // With UseAuth off, _proxy is still cleared, so CreateRequest keeps each
                        // request's own proxy.
                        if (proxy.UseAuth)
                            _defaultProxyCredentials = new System.Net.NetworkCredential(proxy.UserName, proxy.Password);

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Writes the JSON request body asynchronous.
        /// </summary>
        /// <param name="requestData">The request data.</param>
        private static async Task WriteJsonRequestBodyAsync(HttpWebRequest request, PostRequestData requestData)
        {
            request.ContentType = "application/json";
            // Chunked transfer encoding lets the body go out without a ContentLength header.
            request.SendChunked = true;
            using (var stream = request.GetRequestStream()) //Write JSON to the request body
            {
                // The body is serialized with Newtonsoft defaults, so null Data is sent as the
                // JSON literal null.
                var requestBody = JsonConvert.SerializeObject(requestData.Data);
                var bytes = System.Text.Encoding.UTF8.GetBytes(requestBody);
                await stream.WriteAsync(bytes, 0, bytes.Length, requestData.CancellationToken);
            }
        }

        /// <summary>
        /// Writes the file request body asynchronous.
        /// </summary>
        /// <param name="requestData">The request data.</param>
        private async Task WriteFileAsync(HttpWebRequest request, FileRequestData requestData)
        {
            // Every file upload is sent as a POST.
            request.Method = HttpMethod.Post.ToString();

            #region Improve Upload Performance

            var sp = ServicePointManager.FindServicePoint(request.Address);
            var isHttp10 = sp.ProtocolVersion < HttpVersion.Version11;
            // Write buffering is on only when the service point reports a version below HTTP/1.1;
            // otherwise bytes stream out without holding the whole file in memory.
            request.AllowWriteStreamBuffering = isHttp10;
            // Removes any practical time limit, so large uploads are not cut off by the default
            // timeout.
            request.Timeout = int.MaxValue;

            #endregion Improve Upload Performance

            //Declare/initialize variables
            const int bufferSize = 8 * 1024; //8KB
            var requestOriginUrl = Uri.UriSchemeHttps + Uri.SchemeDelimiter + request.Address.Host;

            // Only the file name is sent, so "C:\docs\a.txt" becomes "a.txt".
            request.Headers.Add("X-KW-Name", Path.GetFileName(requestData.FilePath));
            request.ContentType = "application/octet-stream";

            var fileInfo = new FileInfo(requestData.FilePath);
            // HttpWebRequest requires the bytes written to equal this length, which is taken from
            // the file size at this moment.
            request.ContentLength = fileInfo.Length;
            request.Headers.Add("Origin", requestOriginUrl);
            request.Referer = requestOriginUrl + "/";

            _logger.WriteLine(Severity.Verbose, $"Starting upload of file {requestData.FilePath}, size: {fileInfo.Length} bytes.");
            try
            {
                //Open the request stream
                using (Stream outStream = request.GetRequestStream())
                {
                    //Stream to read the given file
                    using (var inStream = File.Open(requestData.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        //Read data at chunks of bufferSize, and streach data over the network
                        Int32 inByteCount;
                        var buffer = new byte[bufferSize];
                        Int64 totalWritten = 0;

                        //Asynchronously read from input stream
                        while ((inByteCount = await inStream.ReadAsync(buffer, 0, buffer.Length, requestData.CancellationToken)) != 0)
                        {
                            //Asynchronously write to output stream
                            await outStream.WriteAsync(buffer, 0, inByteCount, requestData.CancellationToken);
                            // Under HTTP/1.1 each chunk is flushed, so data reaches the network
                            // chunk by chunk.
                            if (!isHttp10)
                            {
                                await inStream.FlushAsync();
                                await outStream.FlushAsync();
                            }

                            //Track total bytes written
                            totalWritten += inByteCount;

                            //Report progress
                            if (requestData.Progress != null)
                            {
                                //Calculate and report progress
                                int progress = (int)((double)totalWritten / inStream.Length * 100);
                                requestData.Progress.Report(progress);
                            }
                        }
                    }

                    if (requestData.Progress != null)
                    {
                        // Reported after the loop, so an empty file still ends at 100.
                        requestData.Progress.Report(100);
                    }
                    _logger.WriteLine(Severity.Verbose, $"Upload of file {requestData.FilePath} finished.");
                }
            }
            catch (WebException we)
            {
                //in this case, user canceled the request while we were reading the stream
                //when the stream is closed abnormally (before server receives all bytes) we
                //get this exception
                if (requestData.CancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(we.Message, we, requestData.CancellationToken);
                throw;
            }
        }
    }
}
