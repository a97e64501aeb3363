namespace LandeTroCertificateManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.OpenSsl;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.X509.Extension;

    /// <summary>
    /// Makes the certificates handed to the clients: a copy of the server's certificate (subject,
    /// names, validity) with a key of the proxy's own, issued and signed by the configured CA.
    /// Built with BouncyCastle because Mono has no CertificateRequest.
    /// </summary>
    public class CryptoAPIUtility
    {
        private readonly SecureRandom random = new SecureRandom();
        private AsymmetricCipherKeyPair leafKey;

        /// <summary>
        /// Reads the CA certificate and its private key from PEM text (both blocks, in any order).
        /// </summary>
        public void ReadCACertificate(string pem, out Org.BouncyCastle.X509.X509Certificate caCertificate, out AsymmetricKeyParameter caKey)
        {
            caCertificate = null;
            caKey = null;
            PemReader reader = new PemReader(new StringReader(pem));
            object item;
            while ((item = reader.ReadObject()) != null)
            {
                if (item is Org.BouncyCastle.X509.X509Certificate)
                    caCertificate = (Org.BouncyCastle.X509.X509Certificate)item;
                else if (item is AsymmetricCipherKeyPair)
                    caKey = ((AsymmetricCipherKeyPair)item).Private;
                else if (item is AsymmetricKeyParameter && ((AsymmetricKeyParameter)item).IsPrivate)
                    caKey = (AsymmetricKeyParameter)item;
            }
            if (caCertificate == null || caKey == null)
                throw new ArgumentException("RawCACertificate must hold the CA certificate and its private key in PEM form");
        }

        public X509Certificate2 CreateCertificateCopy(System.Security.Cryptography.X509Certificates.X509Certificate serverCertificate, Org.BouncyCastle.X509.X509Certificate caCertificate, AsymmetricKeyParameter caKey)
        {
            Org.BouncyCastle.X509.X509Certificate server = new X509CertificateParser().ReadCertificate(serverCertificate.GetRawCertData());

            // One RSA key serves every copy: making a key takes long in managed code.
            lock (random)
            {
                if (leafKey == null)
                {
                    RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
                    keyGenerator.Init(new KeyGenerationParameters(random, 2048));
                    leafKey = keyGenerator.GenerateKeyPair();
                }
            }

            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(128, random).Add(BigInteger.One));
            generator.SetIssuerDN(caCertificate.SubjectDN);
            generator.SetSubjectDN(server.SubjectDN);
            generator.SetNotBefore(server.NotBefore);
            generator.SetNotAfter(server.NotAfter);
            generator.SetPublicKey(leafKey.Public);

            Org.BouncyCastle.Asn1.Asn1OctetString names = server.GetExtensionValue(X509Extensions.SubjectAlternativeName);
            if (names != null)
                generator.CopyAndAddExtension(X509Extensions.SubjectAlternativeName, false, server);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(caCertificate));
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(leafKey.Public));

            string algorithm = caKey is ECPrivateKeyParameters ? "SHA256WITHECDSA" : "SHA256WITHRSA";
            Org.BouncyCastle.X509.X509Certificate copy = generator.Generate(new Asn1SignatureFactory(algorithm, caKey, random));

            // Mono imports PKCS#12 only in the legacy scheme (3DES, SHA-1 MAC), which Pkcs12Store writes.
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("server", new AsymmetricKeyEntry(leafKey.Private), new X509CertificateEntry[] { new X509CertificateEntry(copy), new X509CertificateEntry(caCertificate) });
            char[] password = "copy".ToCharArray();
            using (MemoryStream pfx = new MemoryStream())
            {
                store.Save(pfx, password, random);
                return new X509Certificate2(pfx.ToArray(), "copy", X509KeyStorageFlags.Exportable);
            }
        }
    }
}
