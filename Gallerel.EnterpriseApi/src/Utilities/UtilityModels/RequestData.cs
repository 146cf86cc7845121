using System;
using System.Threading;

namespace Gallerel.EnterpriseApi.Utilities.UtilityModels
{
    /// <summary>
    ///     A Model that holds the request type, the uri, the request body
    /// </summary>
    internal class RequestData
    {
        #region Construction

        /// <summary>
        /// Base model for every request; the subclasses add the body and cancellation token.
        /// </summary>
        public RequestData(Uri uri, RequestType requestType, string apiVersion)
        {
            Uri = uri;
            RequestType = requestType;
            ApiVersion = apiVersion;
        }

        #endregion Construction

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>
        /// The URI.
        /// </value>
        public Uri Uri { get; private set; }

        /// <summary>
        /// Gets the type of the request.
        /// </summary>
        /// <value>
        /// The type of the request.
        /// </value>
        public RequestType RequestType { get; private set; }

        /// <summary>
        /// Gets the API version.
        /// </summary>
        /// <value>
        /// The API version.
        /// </value>
        public string ApiVersion { get; private set; }
    }

    /// <seealso cref="RequestData" />
    internal class FileRequestData : RequestData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileRequestData"/> class.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="requestType">Type of the request.</param>
        /// <param name="apiVersion">The API version.</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="progress">The progress.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public FileRequestData(Uri uri, RequestType requestType, string apiVersion, string filePath, IProgress<int> progress, CancellationToken cancellationToken) : base(uri, requestType, apiVersion)
        {
            // The file is not checked or opened here; a bad path fails only when the upload
            // begins.
            FilePath = filePath;
            // May be null, in which case no progress is reported.
            Progress = progress;
            CancellationToken = cancellationToken;
        }

        /// <summary>
        /// Gets the file path.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        public string FilePath { get; private set; }

        /// <summary>
        /// Gets the progress.
        /// </summary>
        /// <value>
        /// The progress.
        /// </value>
        public IProgress<int> Progress { get; private set; }

        /// <summary>
        /// Gets the cancellation token.
        /// </summary>
        /// <value>
        /// The cancellation token.
        /// </value>
        public CancellationToken CancellationToken { get; private set; }
    }

    /// <seealso cref="RequestData" />
    internal class PostRequestData : RequestData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PostRequestData"/> class.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="requestType">Type of the request.</param>
        /// <param name="apiVersion">The API version.</param>
        /// <param name="data">The data.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public PostRequestData(Uri uri, RequestType requestType, string apiVersion, object data, CancellationToken cancellationToken) : base(uri, requestType, apiVersion)
        {
            // Data is serialized with Json.NET as is; a null Data becomes the JSON literal null.
            Data = data;
            CancellationToken = cancellationToken;
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public object Data { get; private set; }

        /// <summary>
        /// Gets the cancellation token.
        /// </summary>
        /// <value>
        /// The cancellation token.
        /// </value>
        public CancellationToken CancellationToken { get; private set; }
    }
}
