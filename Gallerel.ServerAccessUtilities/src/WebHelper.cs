/*
 * Reads the HTTP response body from a WebException as UTF-8 text for error messages. It returns an
 * empty string when there is no response or stream, or when reading throws.
 */
using System.IO;
using System.Net;
using System.Text;


namespace Gallerel.ServerAccessUtilities
{
    public static class WebHelper
    {
        public static string GetStringFromWebException(WebException webException)
        {
            string errorMsg = string.Empty;
            try
            {
                if (webException.Response != null)
                {
                    var response = (HttpWebResponse)webException.Response;
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            var reader = new BinaryReader(stream);
                            // ReadBytes returns fewer bytes if the stream ends first. A multibyte
                            // character cut off at the limit decodes as a replacement character.
                            byte[] data = reader.ReadBytes(10000); // Just take the first 10K of the output.
                            errorMsg = Encoding.UTF8.GetString(data);
                        }
                    }
                }
            }
            catch
            {
            }

            return errorMsg;
        }
    }
}
