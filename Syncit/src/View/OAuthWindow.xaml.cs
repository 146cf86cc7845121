/*
 * Window wrapping a WebBrowser for OAuth sign-in. A caller may set Proxy, which pushes settings to
 * WinINet, then call Navigate. Each finished load is checked: a callback URL carrying a code
 * raises OAuthCompleted with that code, and an authorize page whose body looks like a JSON error
 * raises OAuthErrorOccurred with the raw text. A navigation whose path contains "logout" closes
 * the window, and closing disposes the browser.
 */
namespace Syncit.View {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Navigation;
    using Gallerel.L10N.StringRepository.Resources.Common;
    using Gallerel.Sync.Common;
    using Gallerel.Utilities;
    using Gallerel.Utilities.Network;

    public partial class OAuthWindow : Window {
        private InternetProxy _proxy;
        /// <summary>
        /// Set true by Navigate when the URL cannot be parsed or navigation throws; nothing in this
        /// class sets it back to false.
        /// </summary>
        public bool UrlInvalid;
        public bool InAuthResultEvent;

        internal OAuthWindow() {
            this.InitializeComponent();
            this.WebWindow.LoadCompleted += this.webWindow_LoadCompleted;
            this.Closed += this.HandleCloseClick;
        }

        public event Action<OAuthResultEventArgs> OAuthCompleted;
        public event Action<string> OAuthErrorOccurred;

        public InternetProxy Proxy {
            get {
                return this._proxy;
            }
            set {
                // An Auto proxy only changes WinINet's no-proxy setting and returns before
                // storing, so _proxy keeps its earlier value.
                if (value != null && value.Type == ProxyType.Auto) {
                    WinINet.SetConnectionNoProxy(false);
                    return;
                }
                var newProxy = value;
                // A null field always takes the new value; otherwise only a changed proxy is
                // stored. Passing the same proxy again keeps the field and applies it again.
                if (this._proxy != null && (!this._proxy.Equals(newProxy)) || this._proxy == null) {
                    this._proxy = newProxy;
                    // A null value or one with an empty address falls back to the system proxy.
                    if (this._proxy != null && !string.IsNullOrEmpty(this._proxy.Address)) {
                        WinINet.SetConnectionProxy(false, this._proxy.Address);
                    }
                    else {
                        WinINet.RestoreSystemProxy();
                    }
                }
                else {
                    if (!string.IsNullOrEmpty(this._proxy.Address)) {
                        WinINet.SetConnectionProxy(false, this._proxy.Address);
                    }
                    else {
                        WinINet.RestoreSystemProxy();
                    }
                }
            }
        }

        private void webWindow_LoadCompleted(object sender, NavigationEventArgs e) {
            ComponentsFactory.Logger.WriteLine(Gallerel.Sync.Common.Severity.Debug,
                                                "Web Window Load Completed Navigating: " +
                                                e.Uri);

            // Example: ".../oauth_callback.php?code=abc&state=x" gives Query "?code=abc&state=x",
            // first '&' part "?code=abc", and "abc" after '='. The value is passed as is, with no
            // URL-decoding. The cursor goes back to Arrow only if a subscriber exists.
            var shouldCompleteOauth = e.Uri.ToString().Contains("oauth_callback.php?code=");
            if (shouldCompleteOauth) {
                Mouse.SetCursor(Cursors.AppStarting);
                var code = e.Uri.Query.Split('&')[0];
                var res = code.Split('=')[1];
                if (this.OAuthCompleted != null) {
                    this.OAuthCompleted(new OAuthResultEventArgs(res, null, null));
                    Mouse.SetCursor(Cursors.Arrow);
                }
            }
            else if (e.Uri.ToString().EndsWith("authorize")) {
                try {
                    var webWindow = (WebBrowser)sender;
                    // The page is read through a dynamic COM document. Any failure in this block,
                    // such as a missing body, is swallowed, and the error check is skipped.
                    dynamic doc = webWindow.Document;
                    var body = doc.body.InnerHtml;
                    //if the document has an error like invalid secret or invalid client
                    if (body.StartsWith("{") && body.Contains("error") && this.OAuthErrorOccurred != null)
                        this.OAuthErrorOccurred(body);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Runs on Closed. It releases the browser by unhooking the load handler, disposing the
        /// control and clearing the field.
        /// </summary>
        private void HandleCloseClick(object sender, EventArgs e) {
            this.Close();
            this.WebWindow.LoadCompleted -= this.webWindow_LoadCompleted;
            if (this.WebWindow != null) {
                this.WebWindow.Dispose();
                this.WebWindow = null;
            }
        }

        public void Navigate(string url) {
            try {
                Uri myUri;
                // RelativeOrAbsolute lets relative strings pass this check as well.
                var isValid = Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out myUri);
                if (!isValid) {
                    throw new ArgumentException(string.Format("The url '{0}' is not valid. ", url));
                }
                // A Basic proxy header is sent only when both user name and password are
                // non-empty. For example, "user:pass" becomes ASCII bytes, then "dXNlcjpwYXNz" in
                // the header.
                if (Proxy != null && !string.IsNullOrEmpty(Proxy.UserName) && !string.IsNullOrEmpty(Proxy.Password)) {
                    var fullUserCredential = string.Format("{0}:{1}", Proxy.UserName, Proxy.Password);

                    var userCredential = System.Text.Encoding.ASCII.GetBytes(fullUserCredential);
                    var encodedUserCredential = Convert.ToBase64String(userCredential);

                    var header =
                        string.Format(
                            "Proxy-Authorization: Basic {0}", encodedUserCredential);

                    // The extra header goes in the additional-headers argument, with an empty
                    // target frame and no post data.
                    this.WebWindow.Navigate(myUri, string.Empty, null, header);
                }
                else {
                    this.WebWindow.Navigate(myUri);
                }
            }
            catch (Exception ex) {
                // This catch also receives the ArgumentException thrown above, so an invalid URL
                // sets UrlInvalid instead of reaching the caller.
                ComponentsFactory.Logger.LogException(ex, "Navigate Exception: Connection error: ");
                UrlInvalid = true;
            }
        }

        private void webWindow_Navigated(object sender, NavigationEventArgs e) {
            ComponentsFactory.Logger.WriteLine(Gallerel.Sync.Common.Severity.Debug, "Navigated: " + e.Uri);
            if (e.Uri.AbsolutePath.Contains("logout")) {
                this.Close();
            }
        }

        private void OAuthWindow_OnLoaded(object sender, RoutedEventArgs e) {
            // The title is built from a localized format string and the product name.
            this.Title = string.Format(CommonResource.SignInWindowTittle, ComponentsFactory.Brandable.FullProductName);
        }
    }
}
