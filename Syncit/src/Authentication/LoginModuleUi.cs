/*
 * Drives interactive OAuth sign-in through an OAuthWindow and validates server TLS certificates
 * for the process. Authorize opens or reuses a single window, whose completion, error and close
 * events each end in an AuthorizeEvent carrying a state, a token and the computer id. The result
 * handlers and the close handler share the window's InAuthResultEvent flag, which keeps a close
 * that follows a result from also being reported as a cancellation. The constructor registers
 * VerifyCertificate with ServicePointManager, and that method caches a successful check for 15
 * minutes.
 */
namespace Syncit.Authentication
{
    using System;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;

    using Gallerel.Sync.Common;
    using Gallerel.Utilities;
    using Gallerel.Utilities.Network;

    using View;

    public class LoginModuleUi
    {
        public string ComputerUniqueId { get; set; }

        public LoginModuleUiVM LoginModuleUiVM { get; } = new LoginModuleUiVM();

        private GallerelToken _myToken;
        private OAuthWindow _authWeb;
        public event Action<LoginModuleAuthorizeEventArgs> AuthorizeEvent = (param0) => { };

        /// <summary>
        /// Starts in the past so the first certificate check always runs the full verification;
        /// afterwards it holds the time when the cached result expires.
        /// </summary>
        DateTime nextCertCheck = new DateTime(1960, 7, 4); // completely random date for default
        /// <summary>
        /// Host and hash of the last fully verified certificate; both stay null while no cached
        /// success exists, which forces a full check.
        /// </summary>
        string _currentVerifiedHost = null;
        string _currentVerifiedCert = null;

        internal LoginModuleUi()
        {
            this.ComputerUniqueId = Helper.GetComputerUniqueId();
            // The callback is static, so validation applies to connections made through
            // ServicePointManager across the process, not only to this class's requests.
            ServicePointManager.ServerCertificateValidationCallback += this.VerifyCertificate;  
            // The configured text is parsed case-insensitively; a comma-separated list such as
            // "Tls12, Tls11" combines flags, and an unknown name throws ArgumentException out of
            // the constructor.
            ServicePointManager.SecurityProtocol = 
                (SecurityProtocolType) Enum.Parse(
                    typeof(SecurityProtocolType),
                    ComponentsFactory.Configuration.SecurityProtocols,
                    true);
        }

        public void SignOut()
        {
            OAuthWindow wn = new OAuthWindow();

            ComponentsFactory.Server.Logout();
            wn.Close();
        }

        /// <summary>
        /// Sign-in at start: opens the sign-in window when a server is set and no token is saved.
        /// </summary>
        public void GoForEndUserAuth()
        {
            if (!string.IsNullOrEmpty(ComponentsFactory.Configuration.Auth) && string.IsNullOrEmpty(ComponentsFactory.Configuration.Image1))
            {
                this.Authorize();
            }
        }

        public void Authorize()
        {
            // Only one window is kept at a time: handlers are wired and the login URL is loaded
            // only when a new window is created, and later calls just bring the existing window
            // forward.
            if (this._authWeb == null)
            {
                // The flag starts false, so closing the window without a result counts as a user
                // cancel.
                this._authWeb = new OAuthWindow() { InAuthResultEvent = false };
                this._authWeb.Closed += AuthWeb_Closed;
                this._authWeb.OAuthCompleted += this.OnOAuthCompleted;
                this._authWeb.OAuthErrorOccurred += this.OnOAuthErrorOccurred;
                this._authWeb.Navigate(ComponentsFactory.Server.GetLoginUrl());
            }

            this._authWeb.Show();
            this._authWeb.Activate();
        }

        private void AuthWeb_Closed(object sender, EventArgs e)
        {
            // Read before the field is cleared; the result handlers set it to true before closing,
            // so only a close with no result reaches the cancellation report below.
            bool isFromAuthResultEvent = this._authWeb.InAuthResultEvent;

            this._authWeb.OAuthCompleted -= this.OnOAuthCompleted;
            this._authWeb.OAuthErrorOccurred -= this.OnOAuthErrorOccurred;
            // Clearing the field lets the next Authorize call build a fresh window.
            this._authWeb = null;

            if (!isFromAuthResultEvent)
            {
                GallerelToken token = new GallerelToken()
                {
                    error = "User cancelled"
                };
                this.AuthorizeEvent(
                    new LoginModuleAuthorizeEventArgs(
                        state: AuthorizationState.Failed,
                        token: token,
                        guid: this.ComputerUniqueId));
            }
        }

        private async void OnOAuthCompleted(OAuthResultEventArgs e)
        {
            try
            {
                // Set before Close so the Closed handler does not also report a cancellation.
                this._authWeb.InAuthResultEvent = true;
                this._authWeb.Close();

                if (e.Error != null)
                {
                    GallerelToken token = new GallerelToken()
                    {
                        error = e.Error
                    };

                    // An error string from the window is reported as SdkNotSupported, unlike the
                    // error event, which reports Failed.
                    this.AuthorizeEvent(
                        new LoginModuleAuthorizeEventArgs(
                            state: AuthorizationState.SdkNotSupported,
                            token: token,
                            guid: this.ComputerUniqueId));
                }
                else
                {
                    if (e.Code != null)
                    {
                        // The token request runs on a thread-pool thread so the caller's thread is
                        // not blocked; a null result is reported as a failure below.
                        this._myToken = await Task.Run(() => ComponentsFactory.Server.GetToken(e.Code));
                        if (this._myToken != null)
                        {
                            this.AuthorizeEvent(
                                new LoginModuleAuthorizeEventArgs(
                                    state: AuthorizationState.Succeed,
                                    token: this._myToken,
                                    guid: this.ComputerUniqueId));
                        }
                        else
                        {
                            GallerelToken token = new GallerelToken()
                            {
                                error = "Exception getting token"
                            };

                            this.AuthorizeEvent(
                                new LoginModuleAuthorizeEventArgs(
                                    state: AuthorizationState.Failed,
                                    token: token,
                                    guid: this.ComputerUniqueId));
                        }
                    }
                    else
                    {
                        GallerelToken token = new GallerelToken()
                        {
                            error = "Authentication 'code' is null."
                        };
                        ComponentsFactory.Logger.WriteLine(Severity.Critical, "Authentication 'code' is null.");

                        this.AuthorizeEvent(
                            new LoginModuleAuthorizeEventArgs(
                                state: AuthorizationState.Failed,
                                token: token,
                                guid: this.ComputerUniqueId));
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception here is logged and reported as a failure through AuthorizeEvent.
                ComponentsFactory.Logger.LogException(exception, "");

                GallerelToken token = new GallerelToken()
                {
                    error = "Exception getting token"
                };

                this.AuthorizeEvent(
                    new LoginModuleAuthorizeEventArgs(
                        state: AuthorizationState.Failed,
                        token: token,
                        guid: this.ComputerUniqueId));
            }
        }

        /// <summary>
        /// Handles error content reported by the window; that content becomes the token's error
        /// text in a Failed report.
        /// </summary>
        private void OnOAuthErrorOccurred(string errorContent)
        {
            this._authWeb.InAuthResultEvent = true;
            this._authWeb.Close();

            GallerelToken token = new GallerelToken()
            {
                error = errorContent
            };

            this.AuthorizeEvent(
                new LoginModuleAuthorizeEventArgs(
                    state: AuthorizationState.Failed,
                    token: token,
                    guid: this.ComputerUniqueId));
        }

        /// <summary>
        /// Returning true accepts the server certificate for the handshake being validated; false
        /// rejects it.
        /// </summary>
        private bool VerifyCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            bool retVal = false;

            // The certificate must be present and issued for the host being contacted.
            if ((error & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                return false;
            }

            // A null hash never matches the cached one, so it forces the full check.
            string certHash = cert == null ? null : cert.GetCertHashString();

            // Check if we need to disable the cert check
            // since this is expensive.
            if (_currentVerifiedHost != ComponentsFactory.Configuration.Auth ||
                certHash == null || certHash != _currentVerifiedCert ||
                nextCertCheck.CompareTo(DateTime.Now) < 0)
            {
                // The cache is cleared before verifying, so a failed check leaves no cached
                // success and a failing certificate is fully rechecked on every call regardless of
                // the timer. Example: a success at minute 0 is reused until minute 15 for the same
                // host and hash, and a call at minute 16 verifies again.
                nextCertCheck = DateTime.Now.AddMinutes(15);
                _currentVerifiedHost = null;
                _currentVerifiedCert = null;

                // Chain errors in the policy flags are not rejected above; the chain is judged
                // here by VerifyCertificateChain instead.
                if (Cryptography.VerifyCertificateChain(chain))
                {
                    // The certificate dates come back as local-time strings parsed with the
                    // current culture; the validity range below is inclusive at both ends.
                    DateTime effectiveDateTime = DateTime.Parse(cert.GetEffectiveDateString());
                    DateTime expDateTime = DateTime.Parse(cert.GetExpirationDateString());
                    DateTime now = DateTime.Now;

                    if (expDateTime.CompareTo(now) >= 0 && effectiveDateTime.CompareTo(now) <= 0)
                    {
                        retVal = true;
                        _currentVerifiedHost = ComponentsFactory.Configuration.Auth;
                        _currentVerifiedCert = certHash;
                    }
                    else
                    {
                        ComponentsFactory.Logger.WriteLine(Severity.Warning, String.Format("Server Certificate not in valid date range. Effective Date: {0}  Expire Date: {1}", effectiveDateTime, expDateTime));
                    }
                }
            }
            else
            {
                // The host, the hash and the 15-minute window all match, so the earlier result is
                // reused without rechecking the chain or the dates.
                retVal = true;
            }

            return retVal;
        }
    }
}
