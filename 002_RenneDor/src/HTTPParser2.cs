namespace RenneDor
{
    using LandeTroCache;

    internal static class HTTPParser2
    {
        public static HTTPRequestInfo2 ParseRequest(byte[] data, int length, out byte[] remainingData, bool isSecure, out RequestParseResult result)
        {
            remainingData = null;
            result = RequestParseResult.UnknownError;
            return null;
        }

        public static HTTPResponseInfo2 ParseResponse(byte[] data, int length, bool isSecure, RequestCachability requestCacheOptions)
        {
            return null;
        }
    }
}
