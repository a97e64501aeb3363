using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RenneDor;
using Stubs;
using Xunit;

namespace ProxyEngine.Tests
{
    /// <summary>
    /// The proxy chained to a parent proxy (ChainedProxyName/Port). The origin is named "localhost":
    /// requests for 127.0.0.1 go direct by design (the local web monitor).
    /// </summary>
    public class ChainedProxyTests
    {
        static string Chained(int parentPort, string more = "")
        {
            return "<ChainedProxyName>127.0.0.1</ChainedProxyName><ChainedProxyPort>" + parentPort + "</ChainedProxyPort>" + more;
        }

        /// <summary>A program of the machine run in the background until disposed.</summary>
        sealed class Background : IDisposable
        {
            public readonly Process Process;
            public Background(string file, string arguments, string folder)
            {
                Process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            }
            /// <summary>
            /// Kill runs only while the program is still running, since killing an exited process
            /// throws. WaitForExit makes sure it is gone before the caller deletes its folder.
            /// </summary>
            public void Dispose() { if (!Process.HasExited) Process.Kill(); Process.WaitForExit(); }
        }

        static Background Tinyproxy(string folder, int port, string more = "")
        {
            File.WriteAllText(Path.Combine(folder, "tinyproxy.conf"), "Port " + port + "\nListen 127.0.0.1\nTimeout 60\nLogLevel Connect\nMaxClients 10\n" + more);
            // -d keeps tinyproxy in the foreground, so the started process is the one Dispose
            // kills.
            var tinyproxy = new Background("tinyproxy", "-d -c tinyproxy.conf", folder);
            // Waiting here keeps this proxy from being started against a parent that does not
            // listen yet.
            Loopback.WaitForPort(port);
            return tinyproxy;
        }

        [Fact]
        public void HttpGoesThroughTheParentTwoRequestsOnOneConnection()
        {
            string folder = Folder();
            int parentPort = Loopback.FreePort();
            using (var origin = new Origin("hello"))
            using (Tinyproxy(folder, parentPort))
            using (var proxy = new ProxyProcess(Chained(parentPort)))
            {
                // The {0} slot takes the path, so the same request line serves "/a" and "/b".
                string get = "GET http://localhost:" + origin.Port + "/{0} HTTP/1.1\r\nHost: localhost:" + origin.Port + "\r\n\r\n";
                // Both requests go out in one write, pipelined on one client connection, and
                // exactly two answers are expected back.
                string[] answers = Loopback.Send(proxy.Port, string.Format(get, "a") + string.Format(get, "b"), 2);
                Assert.All(answers, answer => Assert.Contains("hello", answer));
                // tinyproxy closes its connection after each answer: the second request goes on a new one
                Assert.Equal(2, origin.Requests.Count(r => r.Contains("Via: 1.1 LANDETRO WebMonitor Proxy, 1.1") && r.Contains("tinyproxy")));
            }
            Directory.Delete(folder, true);
        }

        static string Folder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "chained-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void ConnectIsTunnelledThroughTheParent()
        {
            string folder = Folder();
            // WaitForExit makes sure key.pem and cert.pem exist before s_server reads them. The
            // certificate is self-signed and valid one day.
            new Background("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 1 -keyout key.pem -out cert.pem", folder).Process.WaitForExit();
            int tlsPort = Loopback.FreePort(), parentPort = Loopback.FreePort();
            // With -www, s_server answers with a status page, and that page holds the text
            // asserted on below.
            using (new Background("openssl", "s_server -quiet -www -accept " + tlsPort + " -cert cert.pem -key key.pem", folder))
            using (Tinyproxy(folder, parentPort))
            using (var proxy = new ProxyProcess(Chained(parentPort)))
            {
                // Nothing waited for s_server when it started, so its port is polled here before
                // curl connects.
                Loopback.WaitForPort(tlsPort);
                // -k accepts the self-signed certificate. -v puts the CONNECT answer's headers in
                // the output, which is where tinyproxy's Proxy-agent shows.
                string answer = Loopback.Curl("-v -k -x 127.0.0.1:" + proxy.Port + " https://localhost:" + tlsPort + "/");
                Assert.Contains("Proxy-agent: tinyproxy", answer);
                Assert.Contains("no client certificate available", answer);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ParentAskingBasicGetsTheClientsCredentials()
        {
            string folder = Folder();
            int parentPort = Loopback.FreePort();
            using (var origin = new Origin("hello"))
            using (Tinyproxy(folder, parentPort, "BasicAuth user pass\n"))
            using (var proxy = new ProxyProcess(Chained(parentPort, "<AuthenticationType>BasicAuthentication</AuthenticationType>")))
            {
                // These are the same user and password the parent demands, so one pair passes both
                // proxies.
                File.WriteAllText(Path.Combine(proxy.Folder, "Data", "users.txt"), "user:pass\n");
                string url = " http://localhost:" + origin.Port + "/";
                // from 127.0.0.2, which must sign in to this proxy; 127.0.0.1 is let in without
                string carried = Loopback.Curl("-i --interface 127.0.0.2 -U user:pass -x 127.0.0.1:" + proxy.Port + url);
                Assert.Contains("hello", carried);
                Assert.Contains("tinyproxy", carried);
                string refused = Loopback.Curl("-i -x 127.0.0.1:" + proxy.Port + url);
                Assert.Contains("407", refused);
                Assert.Contains("realm=\"Tinyproxy\"", refused);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ParentAskingNtlmGetsTheDefaultCredentialsOfTheStandIn()
        {
            byte[] challenge = Encoding.ASCII.GetBytes("12345678");
            using (var parent = new Origin(request => NtlmParent(request, challenge)))
            using (var proxy = new ProxyProcess(Chained(parent.Port, "<AuthenticationType>IntegratedWindows</AuthenticationType>")))
            {
                // Port 1 is never reached: the parent answers every request itself.
                string get = "GET http://localhost:1/ HTTP/1.1\r\nHost: localhost:1\r\n\r\n";
                // without the stand-in host the parent's 407 goes to the client
                Assert.Contains("407", Loopback.Send(proxy.Port, get)[0]);
                // The host's arguments are the user, password and domain that NtlmParent accepts.
                using (var host = new Background("mono", "WebMonChannelHost.exe tester secret LAB", proxy.Folder))
                {
                    // This blocks until the host writes its first line, so the request is sent
                    // only after the host has started.
                    host.Process.StandardOutput.ReadLine();
                    Assert.Contains("hello LAB\\tester", Loopback.Send(proxy.Port, get)[0]);
                }
            }
        }

        /// <summary>A parent that lets through only an NTLMv2 answer for LAB\tester with password "secret".</summary>
        static byte[] NtlmParent(string request, byte[] challenge)
        {
            // (?im) matches the header name in any case and lets ^ match at the start of every
            // header line.
            Match authorization = Regex.Match(request, @"(?im)^Proxy-Authorization: NTLM (\S+)");
            string ask = "NTLM", body = "";
            if (authorization.Success)
            {
                byte[] token = Convert.FromBase64String(authorization.Groups[1].Value);
                // A type 1 (negotiate) message gets a type 2 challenge that echoes the client's
                // flags. Any other token is read as a type 3 answer.
                if (NtlmMessages.MessageType(token) == 1)
                    ask = "NTLM " + Convert.ToBase64String(NtlmMessages.BuildChallenge(NtlmMessages.ReadNegotiateFlags(token), challenge, "LAB"));
                else
                {
                    NtlmMessages.Authenticate answer = NtlmMessages.ReadAuthenticate(token);
                    // An NTLMv2 response is a 16-byte proof followed by the client's blob. The
                    // proof is recomputed from the password hash, the server challenge and that
                    // blob.
                    byte[] proof = NtlmMessages.NtProof(NtlmMessages.NtlmV2Hash("secret", answer.User, answer.Domain), challenge, answer.NtResponse.Skip(16).ToArray());
                    if (proof.SequenceEqual(answer.NtResponse.Take(16)))
                        body = "hello " + answer.Domain + "\\" + answer.User;
                }
            }
            // Every failure yields a 407. It carries a bare "NTLM" unless a type 2 challenge was
            // just built.
            string head = body.Length > 0 ? "HTTP/1.1 200 OK\r\n" : "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: " + ask + "\r\n";
            // Content-Length marks the end of each message, so an answer can be read without the
            // connection closing.
            return Encoding.ASCII.GetBytes(head + "Content-Length: " + body.Length + "\r\n\r\n" + body);
        }

        /// <summary>A client of this proxy that signed in with Basic.</summary>
        class SignedIn : ProxyAuthentication
        {
            /// <summary>
            /// Only the user name varies. An empty one stands for a client that gave no
            /// credentials.
            /// </summary>
            public SignedIn(string user) : base("test", "127.0.0.2", false, "127.0.0.1", 0) { clientUserName = user; clientPassword = "pass"; }
        }

        static HTTPResponseInfo2 Challenge(string proxyAuthenticate)
        {
            // Content-Length 0 makes the message complete within raw.Length bytes.
            string raw = "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: " + proxyAuthenticate + "\r\nContent-Length: 0\r\n\r\n";
            return HTTPParser2.ParseResponse(Encoding.ASCII.GetBytes(raw), raw.Length, false, null);
        }

        static HTTPRequestInfo2 Request()
        {
            string raw = "GET http://localhost/ HTTP/1.1\r\nHost: localhost\r\n\r\n";
            byte[] remaining;
            RequestParseResult result;
            return HTTPParser2.ParseRequest(Encoding.ASCII.GetBytes(raw), raw.Length, out remaining, false, out result);
        }

        [Fact]
        public void BasicStagesUseTheClientsCredentialsOnce()
        {
            // The authenticator's Stage moves with each 407 it handles and with Reset.
            var authenticator = new ChainedAuthenticator("test", new SignedIn("user"));
            HTTPRequestInfo2 request = Request();
            string toClient;
            Assert.True(authenticator.PrepareRequestFromResponse(request, Challenge("Basic realm=\"parent\""), out toClient));
            // This header is Basic over the client's user and password.
            Assert.Equal("Basic dXNlcjpwYXNz", request.headers["Proxy-Authorization"]);
            Assert.Equal(ChainedAuthenticationStage.tryingChainedCredentials, authenticator.Stage);
            // refused again: the parent's 407 goes to the client
            Assert.False(authenticator.PrepareRequestFromResponse(request, Challenge("Basic realm=\"parent\""), out toClient));
            Assert.StartsWith("HTTP/1.1 407", toClient);
            Assert.Equal(ChainedAuthenticationStage.notAuthenticated, authenticator.Stage);
            // Reset after a refused round starts over from the default credentials.
            authenticator.Reset();
            Assert.Equal(ChainedAuthenticationStage.tryingDefaultCredentials, authenticator.Stage);
            // accepted: the round ends authenticated, and a later 407 starts a new round
            Assert.True(authenticator.PrepareRequestFromResponse(request, Challenge("Basic realm=\"parent\""), out toClient));
            // Reset after an accepted round keeps Authenticated.
            authenticator.Reset();
            Assert.Equal(ChainedAuthenticationStage.Authenticated, authenticator.Stage);
            Assert.True(authenticator.PrepareRequestFromResponse(request, Challenge("Basic realm=\"parent\""), out toClient));
            // a client without credentials gets the parent's answer at once
            Assert.False(new ChainedAuthenticator("test", new SignedIn("")).PrepareRequestFromResponse(Request(), Challenge("Basic realm=\"parent\""), out toClient));
            Assert.Contains("Proxy-Authenticate: Basic", toClient);
        }

        [Fact]
        public void NegotiateStagesTryTheDefaultCredentialsThenTheClients()
        {
            // not activated remotely in this process: the wrapper answers here, with its default credentials
            var authenticator = new ChainedAuthenticator("test", new SignedIn("user"));
            HTTPRequestInfo2 request = Request();
            string toClient;
            // The challenge offers both NTLM and Basic. NTLM is tried first with the default
            // credentials, so a type 1 message goes out.
            Assert.True(authenticator.PrepareRequestFromResponse(request, Challenge("NTLM, Basic realm=\"parent\""), out toClient));
            // Substring(5) drops "NTLM " (five characters) before the base64 decodes.
            Assert.Equal(1, NtlmMessages.MessageType(Convert.FromBase64String(request.headers["Proxy-Authorization"].Substring(5))));
            // This is a type 2 message with an all-zero challenge, only there to make the
            // authenticator send its type 3.
            string type2 = Convert.ToBase64String(NtlmMessages.BuildChallenge(NtlmMessages.NegotiateUnicode, new byte[8], "LAB"));
            Assert.True(authenticator.PrepareRequestFromResponse(request, Challenge("NTLM " + type2), out toClient));
            Assert.Equal(3, NtlmMessages.MessageType(Convert.FromBase64String(request.headers["Proxy-Authorization"].Substring(5))));
            Assert.Equal(ChainedAuthenticationStage.tryingDefaultCredentials, authenticator.Stage);
            // the default credentials refused: the client's Basic ones come next
            Assert.True(authenticator.PrepareRequestFromResponse(request, Challenge("NTLM, Basic realm=\"parent\""), out toClient));
            Assert.StartsWith("Basic ", request.headers["Proxy-Authorization"]);
            Assert.Equal(ChainedAuthenticationStage.tryingChainedCredentials, authenticator.Stage);
        }
    }
}
