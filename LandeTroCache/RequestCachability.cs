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

        // the parser's header dictionaries ignore case
        internal static string GetHeader(Dictionary<string, string> headers, string name)
        {
            string value;
            return headers != null && headers.TryGetValue(name, out value) ? value : null;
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
