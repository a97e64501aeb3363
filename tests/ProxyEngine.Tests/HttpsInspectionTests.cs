using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using LandeTroCertificateManager;
using Xunit;

namespace ProxyEngine.Tests
{
    public class HttpsInspectionTests
    {
        // Made once with openssl: the proxy's CA (pca), an origin CA (oca) and origin certificates.
        static readonly string Dir = MakeCertificates();

        static string MakeCertificates()
        {
            string dir = Path.Combine(Path.GetTempPath(), "https-certs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string ca in new[] { "pca", "oca" })
                Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -days 2 -keyout " + ca + ".key -out " + ca + ".crt -subj /CN=" + ca + "-test-CA");
            // signed by the origin CA for localhost; self-signed for localhost; signed by the origin CA for another name
            Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -days 2 -CA oca.crt -CAkey oca.key -keyout good.key -out good.crt -subj /O=Origin/CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1");
            Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -days 2 -keyout self.key -out self.crt -subj /CN=localhost -addext subjectAltName=DNS:localhost");
            Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -days 2 -CA oca.crt -CAkey oca.key -keyout other.key -out other.crt -subj /CN=elsewhere.test -addext subjectAltName=DNS:elsewhere.test");
            foreach (string name in new[] { "good", "self", "other" })
                Openssl(dir, "pkcs12 -export -in " + name + ".crt -inkey " + name + ".key -out " + name + ".pfx -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return dir;
        }

        static void Openssl(string dir, string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception("openssl " + arguments + ": " + error);
            }
        }

        static string ProxyCA { get { return File.ReadAllText(Path.Combine(Dir, "pca.crt")) + File.ReadAllText(Path.Combine(Dir, "pca.key")); } }

        static X509Certificate2 Certificate(string name) { return new X509Certificate2(Path.Combine(Dir, name)); }

        [Fact]
        public void CopyHasTheServersSubjectAndNamesIsIssuedByTheCAAndIsKept()
        {
            CertificateManager.Initialize(ProxyCA, new CryptoAPIUtility(), new InMemoryCache());
            X509Certificate2 server = Certificate("good.crt"), ca = Certificate("pca.crt");
            CertificateManager.CopyCertificateAndAddtoStore("localhost:1", server);
            var copy = (X509Certificate2)CertificateManager.GetCertificateForAddress("localhost:1");

            Assert.Equal(server.Subject, copy.Subject);
            Assert.Equal(server.Extensions["2.5.29.17"].RawData, copy.Extensions["2.5.29.17"].RawData);
            Assert.Equal(ca.Subject, copy.Issuer);
            Assert.True(copy.HasPrivateKey);
            Assert.NotEqual(server.GetPublicKeyString(), copy.GetPublicKeyString());
            new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(copy.RawData)
                .Verify(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(ca.RawData).GetPublicKey());

            // a second call for the same key keeps the first certificate
            CertificateManager.CopyCertificateAndAddtoStore("localhost:1", Certificate("other.crt"));
            Assert.Same(copy, CertificateManager.GetCertificateForAddress("localhost:1"));

            CertificateManager.RemoveCertificateForAddress("localhost:1");
            Assert.Null(CertificateManager.GetCertificateForAddress("localhost:1"));
            CertificateManager.ClearCache();
        }
    }
}
