namespace LandeTroCache
{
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

        public RequestCachability(bool noCache, bool noStore, bool hasAuthorization, Dictionary<string, string> conditionalHeaders, string method, bool onlyIfCached)
        {
            NoCache = noCache;
            NoStore = noStore;
            HasAuthorization = hasAuthorization;
            ConditionalHeaders = conditionalHeaders;
            Method = method;
            OnlyIfCached = onlyIfCached;
        }
    }
}
