namespace LandeTroCache
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// What the cache rules need to know of a request; made by HTTPParser2 for each request.
    /// </summary>
    public class RequestCachability
    {
        public bool NoCache;
        public bool NoStore;
        public bool HasAuthorization;
        public Dictionary<string, string> ConditionalHeaders;
        public string Method;
        public bool OnlyIfCached;

        // status codes whose responses may be stored (without partial content, which would need ranges)
        private static readonly int[] cachableStatusCodes = { 200, 203, 300, 301, 410 };

        public RequestCachability(bool noCache, bool noStore, bool hasAuthorization, Dictionary<string, string> conditionalHeaders, string method, bool onlyIfCached)
        {
            NoCache = noCache;
            NoStore = noStore;
            HasAuthorization = hasAuthorization;
            ConditionalHeaders = conditionalHeaders;
            Method = method;
            OnlyIfCached = onlyIfCached;
        }

        /// <summary>
        /// Reads the cache options of a request from its method and headers.
        /// </summary>
        public static RequestCachability FromRequest(string method, Dictionary<string, string> headers)
        {
            string cacheControl = GetHeader(headers, "Cache-Control");
            Dictionary<string, string> conditionalHeaders = null;
            foreach (string name in new[] { "If-None-Match", "If-Modified-Since", "If-Match", "If-Unmodified-Since", "If-Range" })
            {
                string value = GetHeader(headers, name);
                if (value != null)
                {
                    if (conditionalHeaders == null)
                        conditionalHeaders = new Dictionary<string, string>();
                    conditionalHeaders[name] = value;
                }
            }

            string pragma = GetHeader(headers, "Pragma");
            bool noCache = HasDirective(cacheControl, "no-cache") || GetDirective(cacheControl, "max-age") == "0" ||
                (pragma != null && pragma.IndexOf("no-cache", StringComparison.OrdinalIgnoreCase) >= 0);

            return new RequestCachability(noCache, HasDirective(cacheControl, "no-store"), GetHeader(headers, "Authorization") != null,
                conditionalHeaders, method ?? "", HasDirective(cacheControl, "only-if-cached"));
        }

        /// <summary>
        /// True when the response to this request may be stored: GET without no-store or authorization,
        /// a storable status, no no-store/private/Vary:*, and either a freshness lifetime or a validator.
        /// </summary>
        public bool IsResponseCachable(int statusCode, Dictionary<string, string> responseHeaders)
        {
            if (Method != "GET" || NoStore || HasAuthorization || Array.IndexOf(cachableStatusCodes, statusCode) < 0)
                return false;

            string cacheControl = GetHeader(responseHeaders, "Cache-Control");
            if (HasDirective(cacheControl, "no-store") || HasDirective(cacheControl, "private") || GetHeader(responseHeaders, "Vary") == "*")
                return false;

            return GetDirective(cacheControl, "max-age") != null || GetDirective(cacheControl, "s-maxage") != null ||
                GetHeader(responseHeaders, "Expires") != null || GetHeader(responseHeaders, "ETag") != null ||
                GetHeader(responseHeaders, "Last-Modified") != null;
        }

        internal static string GetHeader(Dictionary<string, string> headers, string name)
        {
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    if (string.Equals(header.Key.Trim(), name, StringComparison.OrdinalIgnoreCase))
                        return header.Value == null ? "" : header.Value.Trim();
                }
            }
            return null;
        }

        internal static bool HasDirective(string cacheControl, string name)
        {
            return GetDirective(cacheControl, name) != null;
        }

        /// <summary>
        /// The value of a Cache-Control directive ("" when it has none), null when absent.
        /// </summary>
        internal static string GetDirective(string cacheControl, string name)
        {
            if (cacheControl != null)
            {
                foreach (string directive in cacheControl.Split(','))
                {
                    string[] parts = directive.Split(new[] { '=' }, 2);
                    if (string.Equals(parts[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                        return parts.Length > 1 ? parts[1].Trim().Trim('"') : "";
                }
            }
            return null;
        }
    }
}
