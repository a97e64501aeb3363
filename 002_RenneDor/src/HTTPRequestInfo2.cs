namespace RenneDor
{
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

        public void ReplaceRequestAbsoulteURIWithAbsolutePath(string endOfURI)
        {
        }

        public void UpdateRequestAbsoluteURI()
        {
        }

        public void RebuildRawHeaders()
        {
        }
    }
}
