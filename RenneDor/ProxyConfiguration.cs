namespace RenneDor
{
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Authentication;
    using System.Xml.Serialization;
    using CommonDefinitions;

    /// <summary>
    /// The proxy's settings, read from the XML file in the Data folder.
    /// </summary>
    public class ProxyConfiguration
    {
        public string ProxyInterface = "127.0.0.1";
        public int PortNumber = 8080;
        public bool UseProxyAsIP;
        public bool UseWPADService;
        public bool IsTransparentProxyActive;
        public int TransparentProxyPort;
        public string ChainedProxyName;
        public int ChainedProxyPort;
        public bool SetProxyHTTPHeaders = true;
        public AuthenticationType AuthenticationType = AuthenticationType.none;
        public AuthenticationType TransparentAuthenticationType = AuthenticationType.none;
        public bool IsTransparentAuthEnabled;
        /// <summary>
        /// Seconds; 300 is five minutes.
        /// </summary>
        public int AuthenticationCacheInactiveUsersRemovalSec = 300;
        public List<string> HostsThatWillNotBeAuthenticated = new List<string>();
        public List<IPRange> IPRangesThatWillNotBeAuthenticated = new List<IPRange>();
        public List<IPRange> TransparentAuthenticationExceptedIPRanges = new List<IPRange>();
        public bool IsCacheActive;
        public string ProxyCachePath;
        /// <summary>
        /// 102400 KB is 100 MB.
        /// </summary>
        public int MaxCacheSizeKb = 102400;
        public List<string> CacheWhiteList = new List<string>();
        public bool EnableHTTPSInspection;
        public string RawCACertificate;
        public SslProtocols SslProtocolForRemoteServers = SslProtocols.Tls12;
        public bool CheckForCertificateRevocation;
        public int ExpiredCertExtendedValidityDays;
        public bool BlockExpiredCertificates = true;
        public bool BlockNotYetValidCertificates = true;

        public static ProxyConfiguration DeserializeConfiguration(string path)
        {
            // FileShare.Read lets other readers open the file at the same time but keeps writers
            // out until it is closed.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return (ProxyConfiguration)new XmlSerializer(typeof(ProxyConfiguration)).Deserialize(file);
            }
        }
    }
}
