/*
 * Serves one HTTP request read from a TLS stream: it parses the request line, the headers, and the
 * first URL segment with its query. It rejects a request whose Origin header does not match a host
 * query parameter. It then either answers a CORS preflight itself or hands an HttpRequestData to
 * the responder delegate and writes back its result. ProcessRequest runs these steps in a fixed
 * order, because each one reads further into the same buffered stream and later steps use fields
 * set by earlier ones. Any exception along the way becomes a 400 Bad Request response.
 */
using Gallerel.DesktopEdit.DataModels;
using Gallerel.DesktopEdit.UtilityModels;
using Gallerel.DesktopEdit.Utilities;
using Gallerel.Sync.Common;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;

namespace Gallerel.DesktopEdit
{
    class RequestHandler
    {
        private Stream _inputStream;
        /// <summary>
        /// Set by ParseHttpRequest (uppercased method and raw URL) and by ReadUrlParameter
        /// (endpoint, which is the first path segment without its query).
        /// </summary>
        private string _httpUrl, _httpEndpoint, _httpMethod;
        private SslStream _stream;
        /// <summary>
        /// Query parameters of the first URL segment. This is null when that segment has no '?',
        /// and it is then also the Parameter passed on for non-POST requests.
        /// </summary>
        private NameValueCollection _httpParameters;
        /// <summary>
        /// Header names and values are both lowercased, and a repeated header keeps only its last
        /// value.
        /// </summary>
        private readonly Dictionary<string, string> _httpHeaders = new Dictionary<string, string>();
        /// <summary>
        /// Called once for each non-OPTIONS request; its StatusCode decides between a 200 reply
        /// with body and CORS headers and a bare status line.
        /// </summary>
        private readonly Func<HttpRequestData, HttpResponse> _responderMethod;

        public RequestHandler(SslStream stream, Func<HttpRequestData, HttpResponse> responderMethod)
        {
            _stream = stream;
            _responderMethod = responderMethod;
            // All reads, including the POST body, must go through this buffer, because bytes it
            // has already pulled in while header lines were read would be lost if _stream were
            // read directly; responses are written straight to _stream.
            _inputStream = new BufferedStream(_stream);
        }

        public void ProcessRequest()
        {
            try
            {
                // The order is required: the request line comes first on the wire, the origin
                // check needs the parsed headers, and BuildResponse needs the method, endpoint and
                // parameters set by all three earlier steps.
                ParseHttpRequest();
                ReadHttpHeaders();
                ReadUrlParameter();
                BuildResponse();
                // The streams are closed only after BuildResponse has written and flushed the
                // reply.
                _inputStream.Close();
                _stream.Close();
                _inputStream = null;
                _stream = null;
            }
            catch
            {
                // A malformed request line or header, an origin/host mismatch, a non-numeric or
                // over-limit Content-Length and any exception from the responder all end here as a
                // 400 with no body.
                WriteResponse(null, HttpStatusCode.BadRequest, null);
            }
        }

        /// <summary>
        /// Builds the whole response as one string and sends it as UTF-8 in a single write. The
        /// reason phrase is the enum name, so NoContent gives "HTTP/1.1 204 NoContent".
        /// Content-Type is sent only when there is a body, and "Connection: close" tells the client
        /// that no further request follows on this socket.
        /// </summary>
        public void WriteResponse(Dictionary<string, string> responseHeaders, HttpStatusCode httpStatusCode, string content)
        {
            StringBuilder writeContent = new StringBuilder();

            var httpVersion = "HTTP/" + HttpVersion.Version11;
            var statusCode = ((int)httpStatusCode).ToString();
            var statusDesciption = httpStatusCode.ToString();

            writeContent.AppendLine(string.Format("{0} {1} {2}", httpVersion, statusCode, statusDesciption));

            if (!string.IsNullOrEmpty(content))
            {
                writeContent.AppendLine("Content-Type: application/json; charset=utf-8");
            }

            if (responseHeaders != null && responseHeaders.Count > 0)
            {
                foreach (KeyValuePair<string, string> pair in responseHeaders)
                {
                    writeContent.AppendLine(string.Format("{0}: {1}", pair.Key, pair.Value));
                }
            }

            writeContent.AppendLine("Connection: close");
            // This blank line ends the header block; a body, if any, follows it with one more line
            // break.
            writeContent.AppendLine();

            if (!string.IsNullOrEmpty(content))
            {
                writeContent.AppendLine(content);
            }

            var responseByte = Encoding.UTF8.GetBytes(writeContent.ToString());
            _stream.Write(responseByte, 0, responseByte.Length);
            _stream.Flush();
        }

        /// <summary>
        /// Reads one line byte by byte. A '\n' ends the line, every '\r' is dropped, and each other
        /// byte becomes one char with no multi-byte decoding, so "Host: a\r\n" returns "Host: a".
        /// If ReadByte throws, the text read so far is returned.
        /// </summary>
        private string StreamReadLine()
        {
            var rs = 0;
            var byteBuilder = string.Empty;
            while (rs > -1)
            {
                try { rs = _inputStream.ReadByte(); } catch { break; }
                switch (rs)
                {
                    case '\n': return byteBuilder;
                    case '\r': continue;
                    default:
                        byteBuilder += Convert.ToChar(rs);
                        continue;
                }
            }
            return byteBuilder;
        }

        private void ParseHttpRequest()
        {
            var line = StreamReadLine();
            // Expects exactly three space-separated fields (method, target and version); "get
            // /files?id=3 HTTP/1.1" gives method "GET" and URL "/files?id=3". The version is not
            // used, and any extra space changes the field count and throws.
            var fields = line.Split(' ');
            if (fields.Length != 3)
            {
                throw new Exception("invalid http request line");
            }
            _httpMethod = fields[0].ToUpper();
            _httpUrl = fields[1];
        }

        private void ReadHttpHeaders()
        {
            string dataLine;
            // Loops until the empty line that ends the header block.
            while ((dataLine = StreamReadLine()) != null)
            {
                if (dataLine.Equals(string.Empty))
                {
                    return;
                }
                var separatorPos = dataLine.IndexOf(':');
                if (separatorPos == -1)
                {
                    throw new Exception("invalid http header line: " + dataLine);
                }
                var headerName = dataLine.Substring(0, separatorPos).ToLower();
                var headerValue = dataLine.Substring(separatorPos + 1).TrimStart(' ').ToLower();
                Components.Logger.WriteLine(Severity.DebugAPI, string.Format("Request Handler header: {0}:{1}", headerName, headerValue));

                _httpHeaders[headerName] = headerValue;
            }
        }

        private void ReadUrlParameter()
        {
            Components.Logger.WriteLine(Severity.DebugAPI, string.Format("Request Handler Url: {0}", _httpUrl));
            // Drops the leading '/' and uses only the first path segment. So "/files?host=a&id=3"
            // gives endpoint "files" with parameters host and id, while "/files/x?id=3" gives
            // endpoint "files" and no parameters.
            var urlParts = _httpUrl.Substring(1).Split('/');
            if (urlParts.Length > 0)
            {
                var endpointParam = urlParts[0].Split('?');
                _httpEndpoint = endpointParam[0];
                _httpParameters = endpointParam.Length > 1 ? ParseBodyParameter(endpointParam[1]) : null;
            }

            // Verify the host and origin. If they do not match, block the request.
            // First we check to see if the host param and origin header both exist.
            if (_httpParameters?["host"] != null && _httpHeaders.ContainsKey("origin"))
            {
                // A host given more than once is returned by the collection as its values joined
                // by commas, for example "a,b", and that joined string is what must equal the
                // trimmed origin.
                var hostParam = _httpParameters["host"];

                var originHeaderFull = _httpHeaders["origin"];

                //Origin header will include protocol, which we want to chop off in order to compare it to the host url
                //We need to set the index to 7 in the event that it is http, and 8 if it is https.
                var substringIesIndex = 7;
                if (originHeaderFull[4] == 's')
                {
                    //if the 5th character is an 's', then the string Origin begins with 'https'
                    substringIesIndex = 8;
                }

                var originHeaderTruncated = originHeaderFull.Substring(substringIesIndex);

                // The comparison is exact and case-sensitive, and origin values were lowercased
                // when the headers were read, so a host parameter containing uppercase letters
                // never matches.
                if (originHeaderTruncated != hostParam)
                {
                    Components.Logger.WriteLine(Severity.Info, string.Format("origin does not match host. Ignore request. Host: {0} Origin:{1}", hostParam, originHeaderFull));
                    throw new Exception("origin does not match host. Ignore request.");
                }
            }
        }

        private void BuildResponse()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Echoes the request's Origin (already lowercased) as the allowed origin and falls
            // back to "*" when there is none; allow-credentials is sent in both cases.
            if (_httpHeaders.ContainsKey("origin"))
            {
                headers["access-control-allow-origin"] = _httpHeaders["origin"];
            }
            else
            {
                headers["access-control-allow-origin"] = "*";
            }
            headers["access-control-allow-credentials"] = "true";

            // Handle OPTIONS preflight CORS request
            if (_httpMethod.Equals("OPTIONS"))
            {
                // A preflight is answered here with 204 and no body, and the responder is not
                // called. Requested headers are echoed back as allowed, and the answer may be
                // cached for 300 seconds.
                headers["access-control-max-age"] = "300";
                headers["access-control-allow-methods"] = "GET, POST, OPTIONS";

                if (_httpHeaders.ContainsKey("access-control-request-headers"))
                {
                    headers["access-control-allow-headers"] = _httpHeaders["access-control-request-headers"];
                }
                WriteResponse(headers, HttpStatusCode.NoContent, null);
                return;
            }

            // Only the method, endpoint and parameters reach the responder; request headers are
            // not passed on.
            var httpRequestData = new HttpRequestData()
            {
                Endpoint = _httpEndpoint,
                HttpMethod = _httpMethod,
            };
            // Handle POST request
            if (_httpMethod == "POST")
            {
                // POST parameters come only from the form-encoded body, and query parameters on a
                // POST URL are not used.
                var postBody = GetPostBodyParameter();
                httpRequestData.Parameter = ParseUrlQuery(postBody);
            }
            // Handle GET requests
            else
            {
                // Every method other than POST and OPTIONS gets the query parameters, which are
                // null when the URL has no query.
                httpRequestData.Parameter = _httpParameters;
            }

            var responseData = _responderMethod(httpRequestData);
            // Only a 200 reply carries the CORS headers and the content. Any other code is written
            // as a bare status line, so 404 gives "HTTP/1.1 404 NotFound" with only the Connection
            // header.
            if (responseData.StatusCode == 200)
            {
                WriteResponse(headers, HttpStatusCode.OK, responseData.Content);
            }
            else
            {
                WriteResponse(null, (HttpStatusCode)responseData.StatusCode, null);
            }
        }

        /// <summary>
        /// Used for POST bodies. It splits on '&amp;' and at the first '=' only, drops pairs
        /// without '=', and keeps empty keys and values. It trims '?' and spaces from the key,
        /// whitespace from the value, and lowercases the key, so " ?Name = x =y" becomes key "name"
        /// with value "x =y". There is no percent-decoding.
        /// </summary>
        private static NameValueCollection ParseUrlQuery(string query)
        {
            NameValueCollection data = new NameValueCollection();
            if (!string.IsNullOrEmpty(query))
            {
                var queryPairs = query.Split('&');
                if (queryPairs.Length > 0)
                {
                    foreach (var pair in queryPairs)
                    {
                        var parts = pair.Split(new[] {'='}, 2);
                        if (parts.Length > 1)
                        {
                            var key = parts[0].Trim(new[] {'?', ' '});
                            var val = parts[1].Trim();
                            data.Add(key.ToLower(), val);
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Parses the key=value pairs of a URL query into a collection with lowercase keys.
        /// Pairs with an empty key or value are skipped.
        /// </summary>
        private static NameValueCollection ParseBodyParameter(string urlQuery)
        {
            NameValueCollection data = new NameValueCollection();
            if (!string.IsNullOrEmpty(urlQuery))
            {
                var queryPairs = urlQuery.Split('&');
                foreach (var pair in queryPairs)
                {
                    // "a=b=c" gives key "a" with value "b=c", while "flag" and "x=" are skipped.
                    // Values keep their case, and repeated keys add values to the same entry.
                    var parts = pair.Split(new[] {'='}, 2);
                    if (parts.Length == 2 && !string.IsNullOrEmpty(parts[0]) && !string.IsNullOrEmpty(parts[1]))
                    {
                        data.Add(parts[0].ToLower(), parts[1]);
                    }
                }
            }
            return data;
        }

        private string GetPostBodyParameter()
        {
            // Stays null when there is no Content-Length header, and ParseUrlQuery turns null into
            // an empty collection.
            string parameter = null;
            if (_httpHeaders.ContainsKey("content-length"))
            {
                // A non-numeric value throws and ends in a 400; the limit is 1,048,576 bytes.
                var maxContentLength = Convert.ToInt32(_httpHeaders["content-length"]);
                if (maxContentLength > 1048576) // larger than 1Mb
                {
                    throw new Exception(string.Format("POST Content-Length({0}) reachs maximum limit", maxContentLength));
                }

                MemoryStream ms = new MemoryStream();
                int bufferSize = 4096;
                byte[] buffer = new byte[bufferSize];
                int contentBytesRemaining = maxContentLength;
                Components.Logger.WriteLine(Severity.DebugAPI, string.Format("Request Handler starting read={0}", contentBytesRemaining));
                int bytesRead = 0;
                // Reads chunks of at most 4096 bytes until the declared length is used up (the
                // count becomes 0, so Read returns 0) or the stream ends. For 10000 bytes with
                // full reads this gives 4096, 4096 and 1808.
                while ((bytesRead = _inputStream.Read(buffer, 0, Math.Min(bufferSize, contentBytesRemaining))) > 0)
                {
                    Components.Logger.WriteLine(Severity.DebugAPI, string.Format("Request Handler read={0}", bytesRead));

                    contentBytesRemaining -= bytesRead;
                    ms.Write(buffer, 0, bytesRead);
                }
                ms.Seek(0, SeekOrigin.Begin);
                // StreamReader decodes as UTF-8 by default and honors a byte order mark if one is
                // present.
                using (StreamReader reader = new StreamReader(ms))
                {
                    parameter = reader.ReadToEnd();
                }
            }
            return parameter;
        }
    }
}
