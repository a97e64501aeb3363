using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using RenneDor;
using Xunit;

namespace ProxyEngine.Tests
{
    public class TransparentTests
    {
        /// <summary>
        /// Big-endian: 300 gives { 1, 44 }.
        /// </summary>
        static byte[] U16(int value) { return new[] { (byte)(value >> 8), (byte)value }; }

        static byte[] ServerNameExtension(string name)
        {
            byte[] host = Encoding.ASCII.GetBytes(name);
            // For "example.test" (12 bytes) the three lengths are 17, 15 and 12.
            return new byte[] { 0, 0 }.Concat(U16(host.Length + 5)).Concat(U16(host.Length + 3)).Concat(new byte[] { 0 }).Concat(U16(host.Length)).Concat(host).ToArray();
        }

        static readonly byte[] EcPointFormats = { 0, 11, 0, 2, 1, 0 };

        /// <summary>A TLS record holding a handshake message of the given type shaped as a ClientHello.</summary>
        static byte[] ClientHello(byte[] extensions, byte type = 1, byte minor = 3)
        {
            // minor is the version byte, and minor 0 is expected to give ExtensionsNotSupported.
            // With null extensions there is no extensions length field at all, which gives
            // ExtensionsNotPresent.
            byte[] body = new byte[] { 3, minor }.Concat(new byte[32]).Concat(new byte[] { 0, 0, 2, 0, 0x2f, 1, 0 })
                .Concat(extensions == null ? new byte[0] : U16(extensions.Length).Concat(extensions)).ToArray();
            // The handshake length takes three bytes, a zero then U16, so bodies must stay under
            // 65536 bytes.
            byte[] handshake = new byte[] { type, 0 }.Concat(U16(body.Length)).Concat(body).ToArray();
            return new byte[] { 22, 3, 1 }.Concat(U16(handshake.Length)).Concat(handshake).ToArray();
        }

        static ParseResult Parse(byte[] data) { return new ServerNameParser().TryParse(data, data.Length); }

        [Fact]
        public void ServerNameParserGivesEachStatus()
        {
            byte[] hello = ClientHello(EcPointFormats.Concat(ServerNameExtension("example.test")).ToArray());
            ParseResult success = Parse(hello);
            Assert.Equal(Status.Success, success.ParseStatus);
            Assert.Equal("example.test", success.ServerName);
            Assert.Equal(Status.InsufficientData, new ServerNameParser().TryParse(hello, 0).ParseStatus);
            // No length, or a record one byte short, means waiting for more data, not an error.
            Assert.Equal(Status.InsufficientData, new ServerNameParser().TryParse(hello, hello.Length - 1).ParseStatus);
            Assert.Equal(Status.NotTlsHandshake, Parse(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: a\r\n\r\n")).ParseStatus);
            // Same shape, but a different handshake type.
            Assert.Equal(Status.NotClientHello, Parse(ClientHello(EcPointFormats, type: 2)).ParseStatus);
            Assert.Equal(Status.ExtensionsNotSupported, Parse(ClientHello(ServerNameExtension("a.test"), minor: 0)).ParseStatus);
            Assert.Equal(Status.ExtensionsNotPresent, Parse(ClientHello(null)).ParseStatus);
            Assert.Equal(Status.ServerNameExtNotPresent, Parse(ClientHello(EcPointFormats)).ParseStatus);
        }

        static string TransparentConfig(int port)
        {
            return "<IsTransparentProxyActive>true</IsTransparentProxyActive><TransparentProxyPort>" + port + "</TransparentProxyPort>";
        }

        [Fact]
        public void PlainHttpIsRoutedByItsHostHeader()
        {
            int tport = Loopback.FreePort();
            using (var origin = new Origin("by host"))
            using (var proxy = new ProxyProcess(TransparentConfig(tport)))
            {
                Loopback.WaitForPort(tport);
                // --connect-to sends the connection to the transparent port while the URL and Host
                // header still name the origin.
                string answer = Loopback.Curl("--connect-to localhost:" + origin.Port + ":127.0.0.1:" + tport + " http://localhost:" + origin.Port + "/t");
                Assert.Equal("by host", answer);
                // Requests[0] holds the only request the origin saw.
                Assert.StartsWith("GET /t HTTP/1.1", origin.Requests[0]);
            }
        }

        [Fact]
        public void HttpsIsTunnelledToTheServerNamedBySni()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=localhost") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            // The URL names no port, so the server has to listen on 443.
            var server = Process.Start(new ProcessStartInfo("openssl", "s_server -accept 127.0.0.1:443 -cert cert.pem -key key.pem -www -quiet") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            int tport = Loopback.FreePort();
            try
            {
                // The server is up before the proxy can tunnel to it.
                Loopback.WaitForPort(443);
                using (var proxy = new ProxyProcess(TransparentConfig(tport)))
                {
                    Loopback.WaitForPort(tport);
                    string answer = Loopback.Curl("-k --connect-to localhost:443:127.0.0.1:" + tport + " https://localhost/");
                    Assert.Contains("s_server -accept 127.0.0.1:443", answer);
                }
            }
            finally
            {
                server.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ClientHelloWithoutServerNameGetsHandshakeFailure()
        {
            int tport = Loopback.FreePort();
            using (var proxy = new ProxyProcess(TransparentConfig(tport)))
            {
                Loopback.WaitForPort(tport);
                using (var client = new TcpClient("127.0.0.1", tport))
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 45000; // the program waits waitForPipeMessagesToBeSentTimeout (30 s) before it closes
                    byte[] hello = ClientHello(EcPointFormats);
                    stream.Write(hello, 0, hello.Length);
                    var answer = new MemoryStream();
                    stream.CopyTo(answer);
                    Assert.Equal(new byte[] { 21, 3, 1, 0, 2, 2, 40 }, answer.ToArray());
                    // the alert is sent synchronously, so nothing is left counted on the pipe at the close
                    Assert.DoesNotContain("messages on pipe", proxy.Log());
                }
            }
        }
    }
}
