/*
 * Extension helpers that send WebRequests, read their JSON bodies into model objects, and turn
 * failures into ErrorList values. InitializeAsync wraps a request action and relies on
 * HandleWebException to parse an error body. As a result, failures with a readable body land in
 * Entity.Errors instead of propagating.
 */
using Gallerel.EnterpriseApi.Models;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Gallerel.Sync.Common.Interfaces;
using System.Net;
using Newtonsoft.Json;
using System.Net.Sockets;

namespace Gallerel.EnterpriseApi.Utilities
{
    public static class Extensions
    {
        /// <summary>
        /// Waits for the response of a Http Request and returns the object T
        /// </summary>
        /// <typeparam name="T">Response Object Type</typeparam>
        /// <param name="request">Request.</param>
        /// <returns>The response async.</returns>
        internal static async Task<T> GetResponseAsync<T>(this WebRequest request)
        {
            T result;
            // GetResponse blocks synchronously; only the body read is awaited. The response,
            // stream and reader are disposed before the result returns.
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                string strVal = await reader.ReadToEndAsync();
                result = JsonConvert.DeserializeObject<T>(strVal);
            }
            return result;
        }

        /// <summary>
        /// Sends the request and disposes the response without reading it; exceptions from
        /// GetResponse are not caught.
        /// </summary>
        internal static void GetSafeResponse(this WebRequest request)
        {
            WebResponse webResponse = null;
            try
            {
                webResponse = request.GetResponse();
            }
            finally
            {
                if (webResponse != null)
                {
                    webResponse.Dispose();
                }

            }

        }

        /// <summary>
        /// A WebException with a parsable error body is logged and stored on parameter.Errors
        /// instead of being thrown; without such a body it is rethrown. Cancellation is logged and
        /// swallowed. Any other exception is logged and rethrown.
        /// </summary>
        internal static async Task InitializeAsync<T>(this Entity<T> parameter, Func<Entity<T>, Task> actionToExecute,
            ILogger logger)
        {
            try
            {
                await actionToExecute(parameter);
            }
            catch (WebException ex)
            {
                logger.LogException(ex);

                // No logger is passed here, so the raw error body is not logged.
                var webResponseException = HandleWebException(ex);

                if (webResponseException == null)
                {
                    throw;
                }
                parameter.Errors = webResponseException;
            }
            catch (OperationCanceledException ex)
            {
                logger.LogException(ex);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads at most 10000 bytes, decodes them as UTF-8 and parses an ErrorList. Returns null
        /// when there is no response or stream, or when the cast, read or parse throws, because the
        /// bare catch swallows every exception. A body cut off at the limit in the middle of an
        /// object fails to parse and also yields null.
        /// </summary>
        public static ErrorList HandleWebException(this WebException ex, ILogger logger = null)
        {
            ErrorList errorList = null;

            try
            {
                if (ex.Response != null)
                {
                    //capture server response if any
                    var resp = (HttpWebResponse)ex.Response;
                    var stream = resp.GetResponseStream();

                    if (stream != null)
                    {
                        using (var reader = new BinaryReader(stream))
                        {
                            var responseBytes = reader.ReadBytes(10000);
                            var errorString = Encoding.UTF8.GetString(responseBytes);
                            logger?.WriteLine(Sync.Common.Severity.Error, string.Format("Error string form server: {0}", errorString));
                            errorList = JsonConvert.DeserializeObject<ErrorList>(errorString);
                        }
                    }

                }

            }
            catch
            {
                // ignored
            }

            return errorList;
        }
    }
}
