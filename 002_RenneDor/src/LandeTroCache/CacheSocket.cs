namespace LandeTroCache
{
    using System.Collections.Generic;

    public class CacheSocket
    {
        private static CacheSocket instance;

        public static CacheSocket GetInstance()
        {
            return instance;
        }

        public static void SetConfiguration(string path, int maxCacheSizeKb, List<string> cacheWhiteList)
        {
        }

        public static void CloseSocket()
        {
            instance = null;
        }

        public void EndProcess(int dialog)
        {
        }

        public RetrieveResult RetrieveResource(string url, RequestCachability options, ref ResponseTransmittor transmittor)
        {
            return 0;
        }

        public void ProcessSocketClose(int dialog, string url, RequestCachability options, bool requestedByCache)
        {
        }

        public void ProcessRequestedData(int dialog, string url, byte[] data, int size, RequestCachability options, out bool databaseFull, out ResponseTransmittor transmittor, out bool done)
        {
            databaseFull = false;
            transmittor = null;
            done = true;
        }

        public ResponseTransmittor ProcessCacheData(int dialog, string url, RequestCachability options, byte[] data, int size)
        {
            return null;
        }
    }
}
