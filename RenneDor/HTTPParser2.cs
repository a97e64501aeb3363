namespace RenneDor
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using LandeTroCache;

    /// <summary>
    /// Reads HTTP requests and responses out of the bytes received so far. The body fields are left
    /// at their start (nothing counted as processed yet): HTTPDialog counts messageBody itself.
    /// </summary>
    internal static class HTTPParser2
    {
        private static readonly HashSet<string> knownMethods = new HashSet<string>
        {
            "GET", "POST", "HEAD", "PUT", "DELETE", "OPTIONS", "TRACE", "CONNECT", "PATCH",
            "PROPFIND", "PROPPATCH", "MKCOL", "COPY", "MOVE", "LOCK", "UNLOCK", "SEARCH", "REPORT"
        };

        /// <summary>
        /// Parses one request. Until the end of its headers is in the buffer it answers a request
        /// with isMessageBodyFound false. messageBody holds what follows the headers and belongs to
        /// this request, remainingData what follows this request (a pipelined next one).
        /// </summary>
        public static HTTPRequestInfo2 ParseRequest(byte[] data, int length, out byte[] remainingData, bool isSecure, out RequestParseResult result)
        {
            remainingData = null;
            result = RequestParseResult.Success;
            var request = new HTTPRequestInfo2();
            request.isDecryptedHTTPSData = isSecure;

            List<string> lines;
            int bodyStart = ReadHead(data, length, out lines);
            if (bodyStart < 0)
            {
                return request;
            }

            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || requestLine[0].Length == 0 || requestLine[1].Length == 0 || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                result = RequestParseResult.BadRequest;
                return null;
            }
            request.method = requestLine[0];
            request.httpQuery = requestLine[1];
            request.httpVersion = requestLine[2];
            if (!knownMethods.Contains(request.method))
            {
                result = RequestParseResult.MethodNotAllowed;
                return null;
            }

            ReadHeaders(request, lines);
            request.headers["URL"] = request.httpQuery;

            int queryStart = request.httpQuery.IndexOf('?');
            request.httpQueryWithoutParams = queryStart < 0 ? request.httpQuery : request.httpQuery.Substring(0, queryStart);
            request.httpQueryParams = queryStart < 0 ? "" : request.httpQuery.Substring(queryStart + 1);

            result = ReadTarget(request, isSecure);
            if (result != RequestParseResult.Success)
            {
                return null;
            }

            string connection = Header(request, "Proxy-Connection") + "," + Header(request, "Connection");
            request.keepAlive = KeepAlive(connection, request.httpVersion);

            string cacheControl = Header(request, "Cache-Control").ToLowerInvariant();
            Dictionary<string, string> conditionalHeaders = null;
            foreach (string name in new[] { "If-Modified-Since", "If-None-Match" })
            {
                if (request.headers.ContainsKey(name))
                {
                    if (conditionalHeaders == null)
                    {
                        conditionalHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    conditionalHeaders[name] = request.headers[name];
                }
            }
            request.requestCacheOptions = new RequestCachability(
                cacheControl.Contains("no-cache") || Header(request, "Pragma").ToLowerInvariant().Contains("no-cache"),
                cacheControl.Contains("no-store"),
                request.headers.ContainsKey("Authorization"),
                conditionalHeaders,
                request.method,
                cacheControl.Contains("only-if-cached"));

            // the body: a chunked one ends with its last chunk, a counted one after Content-Length bytes,
            // a CONNECT takes all that follows, any other request has none
            int bodyEnd = length;
            if (!ReadBodyLength(request, out request.contentLength))
            {
                result = RequestParseResult.BadRequest;
                return null;
            }
            if (request.isMessageChunked)
            {
                int end = ChunkedBodyEnd(data, bodyStart, length);
                bodyEnd = end < 0 ? length : end;
            }
            else if (request.headers.ContainsKey("Content-Length"))
            {
                bodyEnd = (int)Math.Min(length, bodyStart + request.contentLength);
            }
            else if (!request.isHTTPSRequest)
            {
                bodyEnd = bodyStart;
            }

            request.messageBody = Slice(data, bodyStart, bodyEnd);
            remainingData = Slice(data, bodyEnd, length);
            request.isMessageBodyFound = true;
            return request;
        }

        /// <summary>
        /// Parses the head of a response; messageBody holds all that follows the headers. Null when
        /// the data is no HTTP response.
        /// </summary>
        public static HTTPResponseInfo2 ParseResponse(byte[] data, int length, bool isSecure, RequestCachability requestCacheOptions)
        {
            var response = new HTTPResponseInfo2();

            List<string> lines;
            int bodyStart = ReadHead(data, length, out lines);
            if (bodyStart < 0)
            {
                // not even the status line yet, or it starts as a response should
                if (length < 5 || HTTPInfo2.Latin1.GetString(data, 0, 5) == "HTTP/")
                {
                    return response;
                }
                return null;
            }

            string[] statusLine = lines[0].Split(new[] { ' ' }, 3);
            if (statusLine.Length < 2 || !statusLine[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(statusLine[1], NumberStyles.None, CultureInfo.InvariantCulture, out response.statusCode))
            {
                return null;
            }
            response.statusLine = lines[0];

            ReadHeaders(response, lines);
            if (!ReadBodyLength(response, out response.contentLength))
            {
                return null;
            }

            bool noBody = response.statusCode < 200 || response.statusCode == 204 || response.statusCode == 304 ||
                (requestCacheOptions != null && requestCacheOptions.Method == "HEAD");
            string connection = Header(response, "Proxy-Connection") + "," + Header(response, "Connection");
            // without a length the body ends when the server closes
            response.keepAlive = KeepAlive(connection, statusLine[0]) &&
                (noBody || response.isMessageChunked || response.headers.ContainsKey("Content-Length"));

            response.messageBody = Slice(data, bodyStart, length);
            response.isMessageBodyFound = true;
            response.isCachable = requestCacheOptions != null && requestCacheOptions.IsResponseCachable(response.statusCode, response.headers);
            return response;
        }

        // Finds the empty line that ends the head; returns where the body starts, or -1. The lines
        // before it (first line and header lines) go to lines; leading empty lines are skipped.
        private static int ReadHead(byte[] data, int length, out List<string> lines)
        {
            lines = new List<string>();
            int start = 0;
            for (int i = 0; i < length; i++)
            {
                if (data[i] != '\n')
                {
                    continue;
                }
                int end = i > start && data[i - 1] == '\r' ? i - 1 : i;
                if (end > start)
                {
                    lines.Add(HTTPInfo2.Latin1.GetString(data, start, end - start));
                }
                else if (lines.Count > 0)
                {
                    return i + 1;
                }
                start = i + 1;
            }
            return -1;
        }

        private static void ReadHeaders(HTTPInfo2 info, List<string> lines)
        {
            for (int i = 1; i < lines.Count; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                string name = lines[i].Substring(0, colon).Trim();
                string value = lines[i].Substring(colon + 1).Trim();
                info.headerLines.Add(lines[i]);
                string previous;
                info.headers[name] = info.headers.TryGetValue(name, out previous) ? previous + ", " + value : value;
            }
        }

        // Content-Length and Transfer-Encoding; false when the length is no number
        private static bool ReadBodyLength(HTTPInfo2 info, out long contentLength)
        {
            contentLength = -1;
            info.isMessageChunked = Header(info, "Transfer-Encoding").ToLowerInvariant().Contains("chunked");
            string value;
            if (!info.isMessageChunked && info.headers.TryGetValue("Content-Length", out value))
            {
                return long.TryParse(value.Split(',')[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out contentLength);
            }
            return true;
        }

        // Server name and port from the request target (CONNECT host:port, http://, https://, ftp://)
        // or, for an absolute path, from the Host header.
        private static RequestParseResult ReadTarget(HTTPRequestInfo2 request, bool isSecure)
        {
            string target = request.httpQuery;
            string authority;
            int defaultPort = isSecure ? 443 : 80;

            if (request.method == "CONNECT")
            {
                request.isHTTPSRequest = true;
                request.absolutURL = "https://" + target;
                authority = target;
                defaultPort = 443;
            }
            else if (target.StartsWith("/", StringComparison.Ordinal) || target == "*")
            {
                if (!request.headers.TryGetValue("Host", out authority) || authority.Length == 0)
                {
                    return RequestParseResult.BadRequest;
                }
                request.absolutURL = "http://" + authority + target;
            }
            else
            {
                int schemeEnd = target.IndexOf("://", StringComparison.Ordinal);
                string scheme = schemeEnd < 0 ? "" : target.Substring(0, schemeEnd).ToLowerInvariant();
                if (scheme == "ftp")
                {
                    request.isFtpRequest = true;
                    defaultPort = 21;
                }
                else if (scheme == "https")
                {
                    defaultPort = 443;
                }
                else if (scheme != "http")
                {
                    return RequestParseResult.URLNotValid;
                }
                request.absolutURL = target;
                int pathStart = target.IndexOfAny(new[] { '/', '?' }, schemeEnd + 3);
                authority = pathStart < 0 ? target.Substring(schemeEnd + 3) : target.Substring(schemeEnd + 3, pathStart - schemeEnd - 3);
                authority = authority.Substring(authority.LastIndexOf('@') + 1);
            }

            // host[:port] or [v6]:port
            string host = authority;
            int port = defaultPort;
            int colon = authority.LastIndexOf(':');
            if (colon >= 0 && colon > authority.LastIndexOf(']'))
            {
                host = authority.Substring(0, colon);
                if (!int.TryParse(authority.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
                {
                    return RequestParseResult.URLNotValid;
                }
            }
            host = host.Trim('[', ']');
            if (host.Length == 0)
            {
                return RequestParseResult.URLNotValid;
            }
            request.serverName = host;
            request.serverPort = port;
            return RequestParseResult.Success;
        }

        // true unless the Connection headers say close; without them HTTP/1.1 keeps the connection
        private static bool KeepAlive(string connection, string version)
        {
            connection = connection.ToLowerInvariant();
            if (connection.Contains("close"))
            {
                return false;
            }
            return connection.Contains("keep-alive") || version != "HTTP/1.0";
        }

        // where a chunked body that starts at start ends (after its last chunk, trailers and final
        // empty line), or -1 when the buffer holds only part of it
        private static int ChunkedBodyEnd(byte[] data, int start, int length)
        {
            int position = start;
            while (true)
            {
                int lineEnd = LineEnd(data, position, length);
                if (lineEnd < 0)
                {
                    return -1;
                }
                string sizeText = HTTPInfo2.Latin1.GetString(data, position, lineEnd - position).Split(';')[0].Trim();
                int size;
                if (!int.TryParse(sizeText, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out size))
                {
                    return -1;
                }
                position = lineEnd + 1;
                if (size == 0)
                {
                    // trailers up to the empty line
                    while (true)
                    {
                        lineEnd = LineEnd(data, position, length);
                        if (lineEnd < 0)
                        {
                            return -1;
                        }
                        bool empty = lineEnd == position || (lineEnd == position + 1 && data[position] == '\r');
                        position = lineEnd + 1;
                        if (empty)
                        {
                            return position;
                        }
                    }
                }
                position += size;
                lineEnd = LineEnd(data, position, length);
                if (lineEnd < 0)
                {
                    return -1;
                }
                position = lineEnd + 1;
            }
        }

        private static int LineEnd(byte[] data, int start, int length)
        {
            for (int i = start; i < length; i++)
            {
                if (data[i] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }

        private static string Header(HTTPInfo2 info, string name)
        {
            string value;
            return info.headers.TryGetValue(name, out value) ? value : "";
        }

        private static byte[] Slice(byte[] data, int start, int end)
        {
            if (end <= start)
            {
                return null;
            }
            var slice = new byte[end - start];
            Buffer.BlockCopy(data, start, slice, 0, end - start);
            return slice;
        }
    }
}
