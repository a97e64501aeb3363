namespace LandeTroCertificateManager
{
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using Org.BouncyCastle.Crypto;

    /// <summary>
    /// Makes, keeps and hands out the certificates the proxy shows to its clients for the servers
    /// of bridged HTTPS connections, all signed by the CA given in the configuration.
    /// </summary>
    public static class CertificateManager
    {
        private static CryptoAPIUtility utility;
        private static InMemoryCache store;
        private static Org.BouncyCastle.X509.X509Certificate caCertificate;
        private static AsymmetricKeyParameter caKey;
        private static string logFilePath;
        private static readonly object logLock = new object();

        public static void Initialize(string rawCACertificate, CryptoAPIUtility cryptoUtility, InMemoryCache cache)
        {
            Initialize(rawCACertificate, cryptoUtility, cache, null, null);
        }

        public static void Initialize(string rawCACertificate, CryptoAPIUtility cryptoUtility, InMemoryCache cache, string logPath, string logFile)
        {
            logFilePath = string.IsNullOrEmpty(logPath) || string.IsNullOrEmpty(logFile) ? null : Path.Combine(logPath, logFile);
            utility = cryptoUtility;
            store = cache;
            caCertificate = null;
            caKey = null;
            try
            {
                utility.ReadCACertificate(rawCACertificate ?? "", out caCertificate, out caKey);
                WriteLog("Initialized with the CA {0}", caCertificate.SubjectDN);
            }
            catch (Exception ex)
            {
                WriteLog("ERROR: the CA certificate cannot be read: {0}", ex.Message);
                RenneDor.Log.LogInfo(RenneDor.LogLevel._Error, "ERROR: CertificateManager - the CA certificate (RawCACertificate) cannot be read: {0}", ex.Message);
            }
        }

        public static X509Certificate GetCertificateForAddress(string hostAndPort)
        {
            return store == null ? null : store.Get(hostAndPort);
        }

        public static void RemoveCertificateForAddress(string hostAndPort)
        {
            if (store != null)
            {
                store.Remove(hostAndPort);
                WriteLog("Removed the certificate for {0}", hostAndPort);
            }
        }

        public static void CopyCertificateAndAddtoStore(string key, X509Certificate serverCertificate)
        {
            if (store == null || caKey == null || store.Get(key) != null)
                return;
            try
            {
                X509Certificate2 copy = store.Add(key, utility.CreateCertificateCopy(serverCertificate, caCertificate, caKey));
                WriteLog("Made the certificate {0} for {1}", copy.Subject, key);
            }
            catch (Exception ex)
            {
                WriteLog("ERROR: the certificate for {0} cannot be made: {1}", key, ex);
                RenneDor.Log.LogInfo(RenneDor.LogLevel._Error, "ERROR: CertificateManager - the certificate for {0} cannot be made: {1}", key, ex.Message);
            }
        }

        public static void ClearCache()
        {
            if (store != null)
                store.Clear();
        }

        private static void WriteLog(string format, params object[] args)
        {
            if (logFilePath == null)
                return;
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(logFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + string.Format(format, args) + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
