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
    /// <summary>
    /// The fixture's Dispose runs once after every test in this class, deleting the shared
    /// certificate folder.
    /// </summary>
    public class HttpsInspectionTests : IClassFixture<HttpsInspectionTests.CertificateFolder>
    {
        public sealed class CertificateFolder : IDisposable
        {
            public void Dispose() { Directory.Delete(Dir, true); }
        }

        // Made once with openssl: the proxy's CA (pca), an origin CA (oca) and origin certificates.
        static readonly string Dir = MakeCertificates();

        static string MakeCertificates()
        {
            string dir = Path.Combine(Path.GetTempPath(), "https-certs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Two CAs are made, each valid two days: pca signs the proxy's copies, and oca signs
            // the origin certificates.
            foreach (string ca in new[] { "pca", "oca" })
                Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -keyout " + ca + ".key -out " + ca + ".crt -subj /CN=" + ca + "-test-CA");
            // signed by the origin CA for localhost; self-signed for localhost; signed by the origin CA for another name
            Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -CA oca.crt -CAkey oca.key -keyout good.key -out good.crt -subj /O=Origin/CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1");
            // This self-signed certificate makes the proxy's chain check fail.
            Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -keyout self.key -out self.crt -subj /CN=localhost -addext subjectAltName=DNS:localhost");
            // This certificate is signed by the trusted origin CA but named for another host, so
            // the proxy's name check fails.
            Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -CA oca.crt -CAkey oca.key -keyout other.key -out other.crt -subj /CN=elsewhere.test -addext subjectAltName=DNS:elsewhere.test");
            // Password "x" is the one TlsOrigin and EndsAfterABrokenRecord use to open these
            // files.
            foreach (string name in new[] { "good", "self", "other" })
                Run(dir, "openssl", "pkcs12 -export -in " + name + ".crt -inkey " + name + ".key -out " + name + ".pfx -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            // The proxy trusts the origin CA the way Mono reads trust: Mono's own tool puts it in the
            // user's store, here a store of the test's own (XDG_CONFIG_HOME) handed to the proxy.
            Run(dir, "cert-sync", "--quiet --user oca.crt");
            return dir;
        }

        static void Run(string dir, string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            // Every tool run here sees the test's own config folder, so cert-sync writes into it
            // and not into the user's real store.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
            using (var process = Process.Start(start))
            {
                // Standard error is read to its end before WaitForExit, so a full pipe cannot
                // stall the tool.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception(program + " " + arguments + ": " + error);
            }
        }

        /// <summary>
        /// RawCACertificate takes the certificate PEM followed by its key PEM.
        /// </summary>
        static string ProxyCA { get { return File.ReadAllText(Path.Combine(Dir, "pca.crt")) + File.ReadAllText(Path.Combine(Dir, "pca.key")); } }

        static X509Certificate2 Certificate(string name) { return new X509Certificate2(Path.Combine(Dir, name)); }

        static ProxyProcess InspectingProxy()
        {
            string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The variable is set only while ProxyProcess is constructed and is restored
            // afterwards, so the rest of this test process keeps its own value.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            try { return new ProxyProcess("<EnableHTTPSInspection>true</EnableHTTPSInspection><RawCACertificate>" + ProxyCA + "</RawCACertificate>"); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved); }
        }

        static string Curl(ProxyProcess proxy, int port, params string[] paths)
        {
            return Loopback.Curl("-v --cacert " + Path.Combine(Dir, "pca.crt") + " -x http://127.0.0.1:" + proxy.Port + " https://localhost:" + port + string.Join(" https://localhost:" + port, paths));
        }

        /// <summary>A loopback HTTPS origin answering "answer to PATH" to each request, keeping the connection.</summary>
        sealed class TlsOrigin : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose. Port is valid only after Start.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            public TlsOrigin(string pfx)
            {
                var certificate = new X509Certificate2(Path.Combine(Dir, pfx), "x");
                listener.Start();
                // Every connection gets its own background thread. Stopping the listener throws
                // out of AcceptTcpClient, which ends the loop.
                new Thread(() => { try { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c, certificate)) { IsBackground = true }.Start(); } } catch { } }) { IsBackground = true }.Start();
            }

            static void Serve(TcpClient client, X509Certificate2 certificate)
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                    try
                    {
                        // Only TLS 1.2 is accepted, with no client certificate and no revocation
                        // check.
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        string request;
                        // The connection serves requests until ReadMessage returns null, so one
                        // connection can carry several.
                        while ((request = Loopback.ReadMessage(ssl)) != null)
                        {
                            // From "GET /one HTTP/1.1", the second field, "/one", is taken.
                            string body = "answer to " + request.Split(' ')[1];
                            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                            ssl.Write(response, 0, response.Length);
                        }
                    }
                    catch (Exception) { }
            }

            public void Dispose() { listener.Stop(); }
        }

        [Fact]
        public void CurlGetsTheServersAnswerThroughTheBridgeWithACertificateOfTheProxysCA()
        {
            using (var origin = new TlsOrigin("good.pfx"))
            using (var proxy = InspectingProxy())
            {
                string output = Curl(proxy, origin.Port, "/path");
                Assert.Contains("answer to /path", output);
                // The subject is copied from the origin's certificate, while the issuer is the
                // proxy's CA.
                Assert.Contains("subject: O=Origin; CN=localhost", output);
                Assert.Contains("issuer: CN=pca-test-CA", output);
                // The data log gives decrypted data only as a byte count; the filter's log has the request.
                Assert.Contains("HTTPS_DECRYPTION On", proxy.Log());
                // The pause gives the filter log time to get its entry after curl already has the
                // answer.
                System.Threading.Thread.Sleep(1000);
                Assert.Contains("GET localhost /path 200", proxy.Log("filter.log"));

                // the bridge refuses a client that offers only TLS 1.0
                using (var client = new TcpClient("127.0.0.1", proxy.Port))
                {
                    var stream = client.GetStream();
                    // A read timeout makes a bridge that never answers fail the test instead of
                    // hanging it.
                    stream.ReadTimeout = 15000;
                    byte[] connect = Encoding.ASCII.GetBytes("CONNECT localhost:" + origin.Port + " HTTP/1.1\r\n\r\n");
                    stream.Write(connect, 0, connect.Length);
                    Assert.StartsWith("HTTP/1.1 200", Loopback.ReadMessage(stream));
                    // The callback accepts any certificate, so only the TLS 1.0 offer can make the
                    // handshake fail.
                    Assert.ThrowsAny<IOException>(() => new SslStream(stream, false, (s, c, ch, e) => true).AuthenticateAsClient("localhost", null, SslProtocols.Tls, false));
                }
            }
        }

        /// <summary>
        /// A CryptoHelper (made with the given protocols, or its default) decrypting what a loopback client
        /// sends after its handshake: a record that does not decrypt. True when the owner is told the session ended.
        /// </summary>
        static bool EndsAfterABrokenRecord(SslProtocols client, SslProtocols? helperProtocols)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var tcp = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var socket = listener.AcceptTcpClient())
            {
                // Only this one connection pair is needed.
                listener.Stop();
                var ended = new ManualResetEventSlim();
                RenneDor.EncryptedDataHandler send = (byte[] data, int length, bool signal, ref Exception ex) => { socket.GetStream().Write(data, 0, length); return true; };
                // Length 0 is the end-of-session signal. Closing the socket also ends the reading
                // thread's loop.
                RenneDor.DataReceivedHandler owner = (data, length) => { if (length == 0) { ended.Set(); socket.Close(); } };
                var helper = helperProtocols == null ? new RenneDor.CryptoHelper(send, owner, null, "test") : new RenneDor.CryptoHelper(helperProtocols.Value, send, owner, null, "test");
                new Thread(() =>
                {
                    try { var buffer = new byte[4096]; int n; while ((n = socket.GetStream().Read(buffer, 0, buffer.Length)) > 0) helper.DecryptAndSendToProcessing(buffer, n); }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                // The helper acts as server with good.pfx, while the client handshake below runs
                // through the reading thread.
                helper.StartDecryptionThread(new X509Certificate2(Path.Combine(Dir, "good.pfx"), "x"));
                new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true).AuthenticateAsClient("localhost", null, client, false);
                byte[] broken = { 23, 3, 3, 0, 32 };
                // Array.Resize pads with zero bytes up to 37.
                Array.Resize(ref broken, 37);
                tcp.GetStream().Write(broken, 0, broken.Length);
                // This returns false if the owner was not told within ten seconds.
                return ended.Wait(10000);
            }
        }

        [Fact]
        public void CryptoHelperRefusesTls10AndTellsItsOwnerWhenAReadFails()
        {
            // With its default protocols, the helper refuses a TLS 1.0 client, so the handshake
            // throws before any record is sent.
            Assert.ThrowsAny<IOException>(() => EndsAfterABrokenRecord(SslProtocols.Tls, null));
            Assert.True(EndsAfterABrokenRecord(SslProtocols.Tls12, SslProtocols.Tls12));
        }

        [Fact]
        public void TwoRequestsOnOneBridgedConnectionBothAnswer()
        {
            using (var origin = new TlsOrigin("good.pfx"))
            using (var proxy = InspectingProxy())
            {
                string output = Curl(proxy, origin.Port, "/one", "/two");
                Assert.Contains("answer to /one", output);
                Assert.Contains("answer to /two", output);
                // curl prints this only when the second URL reuses the first connection through
                // the bridge.
                Assert.Contains("Re-using existing connection", output);
            }
        }

        [Fact]
        public void ServerCertificateFailingValidationGetsThe502Page()
        {
            using (var selfSigned = new TlsOrigin("self.pfx"))
            using (var otherName = new TlsOrigin("other.pfx"))
            using (var proxy = InspectingProxy())
            {
                // The origin's certificate is checked before the CONNECT is answered, so a failure
                // comes back as a 502 page instead of a 200.
                string chain = Loopback.Send(proxy.Port, "CONNECT localhost:" + selfSigned.Port + " HTTP/1.1\r\nHost: localhost:" + selfSigned.Port + "\r\n\r\n")[0];
                Assert.StartsWith("HTTP/1.1 502 Proxy Error (The SSL server certificate has chain errors)", chain);
                Assert.Contains("blocked from connecting to localhost because the SSL server certificate has chain errors", chain);
                string name = Loopback.Send(proxy.Port, "CONNECT localhost:" + otherName.Port + " HTTP/1.1\r\nHost: localhost:" + otherName.Port + "\r\n\r\n")[0];
                Assert.StartsWith("HTTP/1.1 502 Proxy Error (The name on the SSL server certificate", name);
            }
        }

        [Fact]
        public void CopyHasTheServersSubjectAndNamesIsIssuedByTheCAAndIsKept()
        {
            CertificateManager.Initialize(ProxyCA, new CryptoAPIUtility(), new InMemoryCache());
            X509Certificate2 server = Certificate("good.crt"), ca = Certificate("pca.crt");
            // "localhost:1" is only the cache key, and no server is contacted. The given
            // certificate supplies what is copied.
            CertificateManager.CopyCertificateAndAddtoStore("localhost:1", server);
            var copy = (X509Certificate2)CertificateManager.GetCertificateForAddress("localhost:1");

            Assert.Equal(server.Subject, copy.Subject);
            Assert.Equal(server.Extensions["2.5.29.17"].RawData, copy.Extensions["2.5.29.17"].RawData);
            Assert.Equal(ca.Subject, copy.Issuer);
            Assert.True(copy.HasPrivateKey);
            // The copy carries a new key pair, not the server's.
            Assert.NotEqual(server.GetPublicKeyString(), copy.GetPublicKeyString());
            // Verify throws unless the copy was signed with the key of the proxy's CA.
            new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(copy.RawData)
                .Verify(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(ca.RawData).GetPublicKey());

            // a second call for the same key keeps the first certificate
            CertificateManager.CopyCertificateAndAddtoStore("localhost:1", Certificate("other.crt"));
            // Assert.Same requires the very instance stored first.
            Assert.Same(copy, CertificateManager.GetCertificateForAddress("localhost:1"));

            CertificateManager.RemoveCertificateForAddress("localhost:1");
            Assert.Null(CertificateManager.GetCertificateForAddress("localhost:1"));
            // The certificate manager is static, so its cache is cleared to keep this state out of
            // other tests.
            CertificateManager.ClearCache();
        }
    }
}
