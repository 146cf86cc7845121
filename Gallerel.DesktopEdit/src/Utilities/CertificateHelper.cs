/*
 * Fetches an encrypted certificate bundle and then its key from the client host with two
 * authenticated GET requests. It decrypts the bundle and returns the bytes of one named .pfx entry
 * from the resulting zip. It returns null and logs a warning when either download is empty, and
 * logs the exception when decryption or extraction throws; errors from the API calls themselves
 * are not caught here.
 */
using Gallerel.DesktopEdit.Extensions;
using Gallerel.DesktopEdit.UtilityModels;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using System;
using System.IO.Compression;
using System.Text;


namespace Gallerel.DesktopEdit.Utilities
{
    static class CertificateHelper
    {
        internal static byte[] LoadCertificate()
        {
            byte[] result = null;
            var accessToken = Components.ServerFacade.AccessToken;
            // This comes from the ClientHostRequested event, which yields an empty string when
            // nothing has subscribed.
            var hostUrl = DesktopEditEventAggregator.RequestClientHost();

            var downloadData = new RestRequestData
            {
                Method = "GET",
                Url = ApiHelper.GetMethodUrl(hostUrl, "/rest/certs/actions/download"),
                Token = accessToken
            };

            var certificateEncryptData = Components.ServerFacade.InvokeApi(downloadData);

            if (certificateEncryptData != null && certificateEncryptData.Length > 0)
            {
                // The key is requested only after the bundle has downloaded non-empty.
                var decryptKeyData = new RestRequestData
                {
                    Method = "GET",
                    Url = ApiHelper.GetMethodUrl(hostUrl, "/rest/certs/actions/downloadInfo"),
                    Token = accessToken
                };
                var decryptData = Components.ServerFacade.InvokeApi(decryptKeyData);

                if (decryptData != null && decryptData.Length > 0)
                {
                    try

                    {
                        // The key is the UTF-8 text of the second response with trailing
                        // whitespace, such as a final newline, removed.
                        var decryptKey = Encoding.UTF8.GetString(decryptData).TrimEnd();
                        var decryptedCertificateData = certificateEncryptData.OpenSslDecrypt(decryptKey);
                        
                        if (decryptedCertificateData != null)
                        {
                            // A null decryption result leaves result null without anything being
                            // logged.
                            result = decryptedCertificateData.ExtractZipContent("desktopedit_kwlocalhost_com.pfx");
                        }
                    }
                    catch (Exception ex)
                    {
                        Components.Logger.LogException(ex);
                    }
                }
                else
                {
                    Components.Logger.WriteLine(Severity.Warn, "DesktopEdit certificate encryption key is empty");
                }
            }
            else
            {
                Components.Logger.WriteLine(Severity.Warn, "DesktopEdit certificate is empty");
            }
            return result;
        }        
    }
}
