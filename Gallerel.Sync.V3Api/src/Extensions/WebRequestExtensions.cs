/*
 * Adds a cancellable GetResponseAsync to HttpWebRequest: cancelling aborts the request, and the
 * resulting WebException becomes a null result instead of being rethrown.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Gallerel.Sync.V3Api.Extensions
{
    internal static class WebRequestExtensions
    {
        internal static async Task<HttpWebResponse> GetResponseAsync
            (this HttpWebRequest request, CancellationToken cancellationToken)
        {
            // Disposing the registration at the end of the block unregisters Abort, so a later
            // cancel leaves a finished request alone.
            using (cancellationToken.Register(request.Abort, useSynchronizationContext: false))
            {
                try
                {
                    WebResponse response = await request.GetResponseAsync();
                    return (HttpWebResponse)response;
                }
                catch (WebException)
                {
                    // Callers must treat null as cancellation; other web errors propagate
                    // unchanged.
                    if (cancellationToken.IsCancellationRequested) return null;
                    throw;
                }
            }
        }
    }
}
