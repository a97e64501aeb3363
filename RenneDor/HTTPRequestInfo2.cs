namespace RenneDor
{
    using System;
    using System.Collections.Generic;
    using LandeTroCache;

    public class HTTPRequestInfo2 : HTTPInfo2
    {
        public string httpQuery;
        public string httpQueryParams;
        public string httpQueryWithoutParams;
        public string httpVersion;
        public string method;
        public string absolutURL;
        public string remoteIp;
        public string userName;
        public bool isHTTPSRequest;
        public bool isFtpRequest;
        public bool isDecryptedHTTPSData;
        public bool isRequestPrepared;
        public RequestCachability requestCacheOptions;

        public HTTPRequestInfo2()
        {
            infoType = HTTPInfoType2.Request;
        }

        // the request line: the method, the target held in the "URL" pseudo-header, the version
        protected override string FirstLine()
        {
            string target;
            if (!headers.TryGetValue("URL", out target))
            {
                target = httpQuery;
            }
            return method + " " + target + " " + httpVersion;
        }

        /// <summary>
        /// Turns the absolute target of the request line (http://host:port/path, which ends where
        /// endOfURI begins in the line) into its absolute path, as an origin server expects it.
        /// </summary>
        public void ReplaceRequestAbsoulteURIWithAbsolutePath(string endOfURI)
        {
            string target;
            if (!headers.TryGetValue("URL", out target))
            {
                return;
            }
            int schemeEnd = target.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0)
            {
                return;
            }
            int pathStart = target.IndexOf('/', schemeEnd + 3);
            headers["URL"] = pathStart < 0 ? "/" : target.Substring(pathStart);

            if (!headers.ContainsKey("Host") && serverName != null)
            {
                ChangeOrRemoveHeader("Host", "Host", serverName + (serverPort != 80 ? ":" + serverPort : ""));
            }
        }

        /// <summary>
        /// Writes the absolute URI back on the request line (for a chained proxy).
        /// </summary>
        public void UpdateRequestAbsoluteURI()
        {
            if (!string.IsNullOrEmpty(absolutURL))
            {
                headers["URL"] = absolutURL;
            }
        }

        /// <summary>
        /// Makes the header lines from the headers dictionary again (after a web filter replaced it).
        /// </summary>
        public void RebuildRawHeaders()
        {
            headerLines = new List<string>();
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!header.Key.Equals("URL", StringComparison.OrdinalIgnoreCase))
                {
                    headerLines.Add(header.Key + ": " + header.Value);
                }
            }
        }
    }
}
