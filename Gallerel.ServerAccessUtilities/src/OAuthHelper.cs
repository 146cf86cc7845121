/*
 * Builds OAuth authorize URLs, exchanges an authorization code or refresh token for a token
 * through a form-encoded POST, and revokes an access token. Each public method first calls
 * Validate on its request data and, when IsValid is false, logs ErrorMessage as a warning through
 * the optional LoggingCallback and returns without any network work. Token and Revoke get an
 * HttpWebRequest from ApiHelper.CreateRequest, write the request body, and only then read the
 * response. Exceptions raised during the request are caught and logged rather than rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Gallerel.Sync.Common;
using Gallerel.Utilities.Network;
using Newtonsoft.Json;

namespace Gallerel.ServerAccessUtilities
{
    public static class OAuthHelper
    {
        /// <summary>
        /// Returns null when validation fails, when the host URL can't be built, or when
        /// RedirectUri is null or empty.
        /// </summary>
        public static string AuthorizeUrl(OAuthAuthorizeRequestData data)
        {
            data.Validate();
            if (!data.IsValid)
            {
                data.LoggingCallback?.Invoke(Severity.WARNING, data.ErrorMessage);
                return null;
            }

            // A null logging callback is passed here, so a failure at this step is not logged.
            string url = ApiHelper.GetMethodUrl(data.Host, "/oauth/authorize", null);
            if (url == null) return null;

            if (string.IsNullOrEmpty(data.RedirectUri)) return null;

            var parameterString = $"?client_id={data.ClientId}";
            parameterString += $"&redirect_uri={Uri.EscapeDataString(data.RedirectUri)}";
            parameterString += $"&response_type={Uri.EscapeDataString(data.ResponseType)}";
            parameterString += $"&scope={Uri.EscapeDataString(data.Scope)}";
            parameterString += $"&force_login={Uri.EscapeDataString(data.ForceLogin)}";
            parameterString += $"&m={Uri.EscapeDataString(data.Mobile)}";

            url += parameterString;
            return url;
        }


        /// <summary>
        /// Returns the deserialized token, or null on failure. errorCode stays empty unless the
        /// server sent an error body that parses as GallerelTokenError.
        /// </summary>
        public static GallerelToken Token(OAuthTokenRequestData data, out string errorCode)
        {
            errorCode = string.Empty;
            GallerelToken gallerelToken = null;
            data.Validate();
            if (!data.IsValid)
            {
                data.LoggingCallback?.Invoke(Severity.WARNING, data.ErrorMessage);
                return null;
            }

            var createRequestData = new CreateRequestData
            {
                Url = ApiHelper.GetMethodUrl(data.Host, "/oauth/token", data.LoggingCallback),
                Proxy = data.Proxy,
                UserAgent = data.UserAgent,
                LoggingCallback = data.LoggingCallback
            };

            HttpWebRequest request = ApiHelper.CreateRequest(createRequestData, null);
            if (request == null) return null;

            var response = new OAuthTokenResponseData();
            try
            {
                // Sent as install_tag_id, together with the device name, to tag the token request
                // with this machine.
                var serialNumber = Helper.GetComputerUniqueId();

                // The writer must be disposed, which flushes it, before GetResponse is called, so
                // the whole body is sent first.
                using (Stream stream = request.GetRequestStream())
                using (var sw = new StreamWriter(stream))
                {
                    string parameterString = "client_id=" + Uri.EscapeDataString(data.ClientId);
                    parameterString += "&install_tag_id=" + Uri.EscapeDataString(serialNumber);
                    parameterString += "&install_name=" + Uri.EscapeDataString(data.Device);
                    parameterString += "&client_secret=" + Uri.EscapeDataString(data.ClientSecret);
                    // grant_type is the enum member's name, so authorization_code is sent
                    // literally as "authorization_code".
                    parameterString += "&grant_type=" + Uri.EscapeDataString(Enum.GetName(data.GrantType.GetType(), data.GrantType));
                    parameterString += "&redirect_uri=" + Uri.EscapeDataString(data.RedirectUri);

                    // Every other grant type sends GrantValue as refresh_token.
                    if (data.GrantType == OAuthTokenRequestData.GrantTypes.authorization_code)
                    {
                        parameterString += "&code=" + Uri.EscapeDataString(data.GrantValue);
                    }
                    else // OAuthGrantType.RefreshToken
                    {
                        parameterString += "&refresh_token=" + Uri.EscapeDataString(data.GrantValue);
                    }

                    // Appended without escaping, so the value must already be an encoded key=value
                    // pair.
                    if (!string.IsNullOrEmpty(data.AdditionalTokenRequestParameter))
                    {
                        parameterString += "&" + data.AdditionalTokenRequestParameter;
                    }
                    sw.Write(parameterString);
                }

                using (WebResponse webResponse = request.GetResponse())
                using (Stream stream = webResponse.GetResponseStream())
                {
                    if (stream != null)
                    {
                        var sr = new StreamReader(stream);
                        response.Response = sr.ReadToEnd();
                        sr.Close();
                    }
                }
            }
            catch (WebException exc)
            {
                // An HTTP error status still carries a body, which is read into response.Error and
                // parsed below. Without a response, as when the connection fails, only the message
                // is logged.
                if (exc.Response != null)
                {
                    Stream stream = exc.Response.GetResponseStream();

                    if (stream != null)
                    {
                        var sr = new StreamReader(stream);
                        response.Error = sr.ReadToEnd();
                        sr.Close();
                    }
                    stream?.Close();
                }
                else
                {
                    data.LoggingCallback?.Invoke(Severity.INFO, "Web Exception: " + exc.Message);
                }
            }
            catch (Exception exc)
            {
                // response stays empty in this case, so the method returns null.
                data.LoggingCallback?.Invoke(Severity.CRITICAL, exc);
            }

            // A success body takes precedence over an error body.
            if (!string.IsNullOrWhiteSpace(response.Response))
            {
                gallerelToken = JsonConvert.DeserializeObject<GallerelToken>(response.Response);
                if (data.LoggingCallback != null)
                {
                    // The access token is replaced with XXXX before the raw body is written to the
                    // debug log.
                    string cleanResponse = response.Response.Replace(gallerelToken.access_token, "XXXX");
                    data.LoggingCallback?.Invoke(Severity.DEBUG, "response in GetToken: " + cleanResponse);
                    data.LoggingCallback?.Invoke(Severity.INFO, $"Access token for: {gallerelToken.scope} expires in {gallerelToken.expires_in} seconds");
                }
            }
            else  if (!string.IsNullOrWhiteSpace(response.Error))
            {
                try
                {
                    // If the error body is not valid JSON, the exception is logged and errorCode
                    // stays empty.
                    GallerelTokenError gallerelTokenError = JsonConvert.DeserializeObject<GallerelTokenError>(response.Error);
                    errorCode = gallerelTokenError.error_description;
                    data.LoggingCallback?.Invoke(Severity.CRITICAL, gallerelTokenError);
                }
                catch (JsonException exc)
                {
                    data.LoggingCallback?.Invoke(Severity.CRITICAL, exc);
                }
            }

            return gallerelToken;
        }

        /// <summary>
        /// Reports its outcome only through logging. Its CreateRequestData sets only Url, so no
        /// proxy, user agent or callback reaches CreateRequest.
        /// </summary>
        public static void Revoke(OAuthRevokeRequestData data)
        {
            data.Validate();
            if (!data.IsValid)
            {
                data.LoggingCallback?.Invoke(Severity.WARNING, data.ErrorMessage);
                return;
            }

            try
            {
                var createRequestData = new CreateRequestData
                {
                    Url = data.Url
                };
                HttpWebRequest request = ApiHelper.CreateRequest(createRequestData, null);
                if (request == null) return;
                using (Stream stream = request.GetRequestStream())
                {
                    var bw = new BinaryWriter(stream);
                    var encoding = new UTF8Encoding();
                    // BinaryWriter.Write(byte[]) writes the raw UTF-8 bytes with no length prefix,
                    // so the body is plain form text.
                    byte[] postData = encoding.GetBytes($"access_token={data.AccessToken}");
                    bw.Write(postData);
                    bw.Close();
                }

                // The response is only disposed. Reaching this line means GetResponse did not
                // throw.
                using (request.GetResponse())
                {
                    data.LoggingCallback?.Invoke(Severity.INFO, "Logged out");
                }
            }
            catch (Exception exc)
            {
                data.LoggingCallback?.Invoke(Severity.CRITICAL, exc);
            }
        }

    }
}
