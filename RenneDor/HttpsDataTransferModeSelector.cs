namespace RenneDor
{
    public static class HttpsDataTransferModeSelector
    {
        /// <summary>
        /// Only the inspection setting decides the mode; server, client IP and user are not used.
        /// </summary>
        public static HttpsDataTransferMode Check(string server, string clientIP, string user)
        {
            return ProxyMonitor.proxyConfiguration.EnableHTTPSInspection ? HttpsDataTransferMode.Bridge : HttpsDataTransferMode.Tunnel;
        }
    }
}
