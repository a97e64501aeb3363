namespace LandeTroCertificateManager
{
    using System.Security.Cryptography.X509Certificates;

    public static class CertificateManager
    {
        public static void Initialize(string rawCACertificate, CryptoAPIUtility cryptoUtility, InMemoryCache cache)
        {
        }

        public static void Initialize(string rawCACertificate, CryptoAPIUtility cryptoUtility, InMemoryCache cache, string logPath, string logFile)
        {
        }

        public static X509Certificate GetCertificateForAddress(string hostAndPort)
        {
            return null;
        }

        public static void RemoveCertificateForAddress(string hostAndPort)
        {
        }

        public static void CopyCertificateAndAddtoStore(string key, X509Certificate serverCertificate)
        {
        }

        public static void ClearCache()
        {
        }
    }
}
