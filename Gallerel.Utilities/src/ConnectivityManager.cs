using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Gallerel.Sync.Common;

namespace Gallerel.Utilities
{
    /// <summary>
    /// The process's one network watcher: reports the network appearing or going, and probes the
    /// server host over HTTPS, retrying a number of times with a wait between attempts.
    /// </summary>
    public class ConnectivityManager
    {
        private static readonly object InstanceLock = new object();
        private static ConnectivityManager _instance;

        private readonly int _secondsBetweenAttempts;
        private readonly int _numberOfAttempts;
        private readonly Action<string> _logMessage;

        public event Action<int> Retrying = delegate { };
        public event Action<Exception> ExceptionOccurred = delegate { };
        public event Action TrustFailure = delegate { };
        public event Action<ConnectivityStatus> ConnectivityStatusChanged = delegate { };

        /// <summary>True between a failed attempt and the end of the probe.</summary>
        public bool IsRetryingToConnect { get; private set; }

        /// <summary>True while waiting before the next attempt.</summary>
        public bool IsSleeping { get; private set; }

        private ConnectivityManager(int secs, int numberOfAttempts, Action<string> logMessage)
        {
            _secondsBetweenAttempts = secs;
            _numberOfAttempts = numberOfAttempts;
            _logMessage = logMessage;
            NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
                ConnectivityStatusChanged(e.IsAvailable ? ConnectivityStatus.EventAboutLanAppeared : ConnectivityStatus.EventAboutLanRemoved);
        }

        /// <summary>
        /// Returns the shared manager; the settings of the first call are kept.
        /// </summary>
        public static ConnectivityManager GetInstance(int secs, int numberOfAttempts, Action<string> logMessage)
        {
            lock (InstanceLock)
            {
                return _instance ?? (_instance = new ConnectivityManager(secs, numberOfAttempts, logMessage));
            }
        }

        /// <summary>
        /// EventAboutLanAppeared when the host answers (any HTTP status), EventAboutAuthenticationIssue
        /// when a proxy asks for credentials, else EventAboutLanRemoved. The URL is made from the
        /// host given at each probe. The probe goes through the proxy given.
        /// </summary>
        public async Task<ConnectivityStatus> GetConnectivityStatus(string host, InternetProxy proxy = null)
        {
            var url = Uri.UriSchemeHttps + Uri.SchemeDelimiter + host + "/";

            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var request = WebRequest.CreateHttp(url);
                    request.Method = "HEAD";
                    request.Timeout = 5000;
                    Network.Helper.SetProxy(request, proxy);
                    using (await Task.Run(() => request.GetResponse()))
                    {
                    }
                    IsRetryingToConnect = false;
                    return ConnectivityStatus.EventAboutLanAppeared;
                }
                catch (WebException e) when (e.Response is HttpWebResponse response)
                {
                    IsRetryingToConnect = false;
                    return response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                        ? ConnectivityStatus.EventAboutAuthenticationIssue
                        : ConnectivityStatus.EventAboutLanAppeared;
                }
                catch (Exception e)
                {
                    ExceptionOccurred(e);
                    if ((e as WebException)?.Status == WebExceptionStatus.TrustFailure)
                    {
                        TrustFailure();
                        attempt = _numberOfAttempts;
                    }
                    if (attempt >= _numberOfAttempts)
                    {
                        IsRetryingToConnect = false;
                        return ConnectivityStatus.EventAboutLanRemoved;
                    }

                    IsRetryingToConnect = true;
                    _logMessage($"{url} not reached (attempt {attempt}): {e.Message}");
                    Retrying(attempt);
                    IsSleeping = true;
                    await Task.Delay(TimeSpan.FromSeconds(_secondsBetweenAttempts));
                    IsSleeping = false;
                }
            }
        }

        /// <summary>
        /// Nothing is kept between probes: each makes its URL from the host it is given.
        /// </summary>
        public void ResetUrl()
        {
        }
    }
}
