/*
 * Request details handed to the responder: endpoint, uppercased method, and parameters, which may
 * be null.
 */
using System.Collections.Specialized;

namespace Gallerel.DesktopEdit.UtilityModels
{
    class HttpRequestData
    {
        public HttpRequestData()
        {
        }

        public string Endpoint { get; set; }
        public string HttpMethod { get; set; }
        public NameValueCollection Parameter { get; set; }
    }
}
