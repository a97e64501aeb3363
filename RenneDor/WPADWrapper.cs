namespace RenneDor
{
    /// <summary>
    /// Adds nothing; passes its arguments unchanged to WPADSetup.
    /// </summary>
    public class WPADWrapper : WPADSetup
    {
        public WPADWrapper(int proxyPort, bool useProxyAsIP, string path, string logPath)
            : base(proxyPort, useProxyAsIP, path, logPath)
        {
        }
    }
}
