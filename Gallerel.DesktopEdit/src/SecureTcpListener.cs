/*
 * Accepts TLS connections on the loopback address and hands each decrypted stream, with the
 * supplied responder function, to a RequestHandler. StartListening binds a TcpListener, trying the
 * next port once if the first fails, then starts an asynchronous accept chain. Each accepted
 * client is wrapped in an SslStream, authenticated as server with the configured protocols, and
 * then processed. The _started flag gates the accept callback, so after StopListening a late
 * callback returns without re-arming. Dispose acts once through an interlocked counter and is also
 * reached from the finalizer.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Gallerel.DesktopEdit.DataModels;
using Gallerel.DesktopEdit.UtilityModels;
using static Gallerel.DesktopEdit.Utilities.Components;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.DesktopEdit
{
    internal class SecureTcpListener : IDisposable
    {
        private readonly X509Certificate2 _serverCert;
        private readonly int _listenPort;
        private readonly bool _clientCertificateRequired;
        private readonly bool _checkCertifcateRevocation;
        private TcpListener _listener;
        private readonly IConfiguration _configuration;
        private readonly SslProtocols _sslProtocols;
        private bool _started;
        /// <summary>
        /// Kept as an int so Interlocked.Increment can let only the first Dispose call act; later
        /// calls see 2 or more and return.
        /// </summary>
        private int _disposed;

        private readonly Func<HttpRequestData, HttpResponse> _responderMethod;

        internal SecureTcpListener(int listenPort, X509Certificate2 serverCertificate,
            Func<HttpRequestData, HttpResponse> responderMethod, IConfiguration configuration)
        {
            if (listenPort < 0 || listenPort > 65535)
            {
                throw new ArgumentOutOfRangeException("listenPort");
            }

            if (serverCertificate == null)
            {
                throw new ArgumentNullException("serverCertificate");
            }

            if (responderMethod == null)
            {
                throw new ArgumentNullException("responderMethod");
            }

            _configuration = configuration;
            _serverCert = serverCertificate;
            _responderMethod = responderMethod;
            _listenPort = listenPort;
            _disposed = 0;

            // The configured text is parsed case-insensitively as a SecurityProtocolType name, for
            // example "Tls12", then cast to SslProtocols; an unknown name makes Enum.Parse throw,
            // so construction fails.
            _sslProtocols =
                (SslProtocols)(SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), configuration.SecurityProtocols, true);

            // With both false, the handshake neither requests a client certificate nor checks
            // revocation.
            _checkCertifcateRevocation = false;
            _clientCertificateRequired = false;
        }

        ~SecureTcpListener()
        {
            Dispose();
        }

        internal void StartListening()
        {
            if (_started)
            {
                throw new Exception("Web Server already started");
            }

            if (_listener != null)
            {
                _listener.Stop();
            }

            // For example, with port 8443 taken, Listen(8444) is tried next. With 65535 the retry
            // uses 65536, which IPEndPoint rejects inside Listen's try, so it returns false and
            // the exception below is thrown.
            var success = Listen(_listenPort);
            if (!success)
            {
                success = Listen((_listenPort + 1));
            }

            if (success)
            {
                if ((_listener != null))
                {
                    // The listener travels as async state so the callback keeps accepting on the
                    // instance it started with.
                    _listener.BeginAcceptTcpClient(OnAcceptConnection, _listener);
                }

                _started = true;
            }
            else
            {
                throw new Exception("Web Server cannot listen to any ports");
            }
        }

        internal void StopListening()
        {
            if (_started)
            {
                _started = false;
                _Stop();
            }
        }

        /// <summary>
        /// On failure _listener is set to null, so StartListening skips BeginAcceptTcpClient for
        /// that attempt.
        /// </summary>
        internal bool Listen(int port)
        {
            var success = false;
            try
            {
                var endPoint = new IPEndPoint(IPAddress.Loopback, port);
                Logger.WriteLine(Severity.Debug, string.Format("Web Server started listening on {0}", endPoint));
                _listener = new TcpListener(endPoint);
                _listener.Start();
                success = true;
            }
            catch (Exception e)
            {
                _listener = null;
                Logger.LogException(e, "Web Server Exception: ");
            }
            return success;
        }

        /// <summary>
        /// Exceptions from Stop are logged and swallowed, so StopListening and Dispose do not throw
        /// from here.
        /// </summary>
        internal void _Stop()
        {
            if (_listener != null)
            {
                try
                {
                    _listener.Stop();
                }
                catch (Exception e)
                {
                    Logger.LogException(e, "Stopping Server Exception: ");
                }
            }
        }

        private void OnAcceptConnection(IAsyncResult result)
        {
            if (!_started)
            {
                return;
            }

            var listener = (TcpListener)result.AsyncState;
            SslStream sslStream = null;

            try
            {
                if ((listener != null))
                {
                    // The next accept is queued before this one is completed, so another client
                    // can connect during this handshake, and the chain continues even if
                    // EndAcceptTcpClient throws.
                    listener.BeginAcceptTcpClient(OnAcceptConnection, listener);
                    var client = listener.EndAcceptTcpClient(result);

                    // Passing false means disposing the SslStream also closes the client's network
                    // stream.
                    sslStream = new SslStream(client.GetStream(), false);
                }

                if (sslStream != null)
                {
                    sslStream.BeginAuthenticateAsServer(_serverCert, _clientCertificateRequired,
                        _sslProtocols, _checkCertifcateRevocation, OnAuthenticateAsServer, sslStream);
                }
            }
            catch (Exception e)
            {
                if (sslStream != null)
                {
                    sslStream.Dispose();
                }
                Logger.LogException(e, "Accepting Connection Exception: ");
            }
        }

        private void OnAuthenticateAsServer(IAsyncResult result)
        {
            SslStream sslStream = null;

            try
            {
                sslStream = (SslStream)result.AsyncState;

                // Throws if the TLS handshake failed; the catch then disposes the stream and logs
                // the error.
                sslStream.EndAuthenticateAsServer(result);

                ProcessSecureConnection(sslStream);
            }
            catch (Exception e)
            {
                if (sslStream != null)
                {
                    sslStream.Dispose();
                }
                Logger.LogException(e, "Authenticating Server Ssl Stream Exception: ");
            }
        }

        private void ProcessSecureConnection(SslStream sslStream)
        {
            try
            {
                var requestHandler = new RequestHandler(sslStream, _responderMethod);
                // Runs on the thread-pool thread of the handshake callback; any exception is
                // logged here rather than ending the accept chain.
                requestHandler.ProcessRequest();
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Web Server Processing Request Exception: ");
            }
        }

        public void Dispose()
        {
            if (System.Threading.Interlocked.Increment(ref this._disposed) == 1)
            {
                StopListening();
                _listener = null;
                // Suppressing finalization keeps the finalizer from calling Dispose again once
                // cleanup has run.
                try { GC.SuppressFinalize(this); }
                catch { }
            }
        }
    }
}
