namespace RenneDor
{
    using System;

    public class WPADSetup : MarshalByRefObject
    {
        public int localPort;

        public WPADSetup(int proxyPort, bool useProxyAsIP, string path, string logPath)
        {
            localPort = proxyPort;
        }

        public void StopProcessingMessages()
        {
        }
    }
}
