/*
 * Pairs a handler that maps request parameters to a response string with the HTTP method it is
 * registered for.
 */
using System;
using System.Collections.Specialized;

namespace Gallerel.DesktopEdit.UtilityModels
{
    class EndpointHandler
    {
        public EndpointHandler(Func<NameValueCollection, string> handler, String httpMethod)
        {
            Handler = handler;
            HttpMethod = httpMethod;
        }

        public Func<NameValueCollection, string> Handler { get; private set; }

        public string HttpMethod{ get; private set; }
    }
}
