namespace LandeTroCertificateManager
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// The certificates made for the servers, kept under "host:port".
    /// </summary>
    public class InMemoryCache
    {
        private readonly Dictionary<string, X509Certificate2> certificates = new Dictionary<string, X509Certificate2>();

        public X509Certificate2 Get(string key)
        {
            lock (certificates)
            {
                X509Certificate2 certificate;
                return certificates.TryGetValue(key, out certificate) ? certificate : null;
            }
        }

        /// <summary>
        /// Keeps the certificate unless one is already kept under the key; returns the kept one.
        /// </summary>
        public X509Certificate2 Add(string key, X509Certificate2 certificate)
        {
            lock (certificates)
            {
                X509Certificate2 kept;
                if (certificates.TryGetValue(key, out kept))
                    return kept;
                certificates[key] = certificate;
                return certificate;
            }
        }

        public void Remove(string key)
        {
            lock (certificates)
            {
                certificates.Remove(key);
            }
        }

        public void Clear()
        {
            lock (certificates)
            {
                certificates.Clear();
            }
        }
    }
}
