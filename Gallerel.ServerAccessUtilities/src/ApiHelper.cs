using System;
using System.Net;
using System.Threading;
using Gallerel.Sync.Common;
using Gallerel.Utilities.Network;
using Newtonsoft.Json;

namespace Gallerel.ServerAccessUtilities
{
    /// <summary>
    /// Builds the server's method URLs and the web requests sent to them.
    /// </summary>
    public static class ApiHelper
    {
        /// <summary>
        /// The proxy every request uses unless its data names another.
        /// </summary>
        public static InternetProxy Proxy { get; set; }

        /// <summary>
        /// https://host/methodPath, or null when the host is not a valid host name.
        /// </summary>
        public static string GetMethodUrl(string host, string methodPath, LoggingCallback loggingCallback = null)
        {
            if (string.IsNullOrWhiteSpace(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown)
            {
                loggingCallback?.Invoke(Severity.Error, "Invalid server host: " + host);
                return null;
            }

            return new UriBuilder(Uri.UriSchemeHttps, host) { Path = methodPath }.Uri.AbsoluteUri;
        }

        /// <summary>
        /// A request with the data's method, content type, user agent and proxy, aborted when the
        /// token source is cancelled; null when the data is not valid.
        /// </summary>
        public static HttpWebRequest CreateRequest(CreateRequestData data, CancellationTokenSource cancellationTokenSource = null)
        {
            data.Validate();
            if (!data.IsValid)
            {
                data.LoggingCallback?.Invoke(Severity.Warning, data.ErrorMessage);
                return null;
            }

            var request = (HttpWebRequest)WebRequest.Create(data.Url);
            request.Method = data.Method;
            request.ContentType = data.ContentType;
            request.UserAgent = data.UserAgent;
            Helper.SetProxy(request, data.Proxy ?? Proxy);
            cancellationTokenSource?.Token.Register(request.Abort);
            return request;
        }

        /// <summary>
        /// Escapes a value for use inside a JSON string literal.
        /// </summary>
        public static string QuoteString(string value)
        {
            var quoted = JsonConvert.ToString(value ?? string.Empty);
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
