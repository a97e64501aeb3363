using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using RenneDor;
using Xunit;

namespace ProxyEngine.Tests
{
    public class PlainProxyTests
    {
        static byte[] Bytes(string text) { return Encoding.ASCII.GetBytes(text); }

        [Fact]
        public void GetAndPostOnOneKeepAliveConnectionReachTheOriginWithVia()
        {
            // the GET is answered with a Content-Length, the POST with its body echoed in chunks
            using (var origin = new Origin(request => Bytes(request.StartsWith("POST")
                ? "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n4\r\necho\r\n7\r\n:" + request.Substring(request.Length - 6) + "\r\n0\r\n\r\n"
                : "HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhello")))
            using (var proxy = new ProxyProcess())
            {
                string url = "http://127.0.0.1:" + origin.Port;
                // Both requests go in one write on one connection, and two answers are read back
                // in order.
                string[] answers = Loopback.Send(proxy.Port,
                    "GET " + url + "/a HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n" +
                    "POST " + url + "/b HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 6\r\n\r\nx=1234", 2);

                Assert.StartsWith("HTTP/1.1 200", answers[0]);
                Assert.EndsWith("\r\n\r\nhello", answers[0]);
                // The 7 is ":" plus the six-byte POST body "x=1234", which the origin takes from
                // the end of the request.
                Assert.EndsWith("4\r\necho\r\n7\r\n:x=1234\r\n0\r\n\r\n", answers[1]);
                // The proxy adds this Via to every answer it forwards.
                foreach (string answer in answers) Assert.Contains("Via: 1.1 LANDETROWebMonitorProxy", answer);
                // the two requests reach the origin on two connections, in either order
                Assert.Contains(origin.Requests, request => request.StartsWith("GET /a HTTP/1.1"));
                // The origin sees a path, not the absolute URL the client sent to the proxy.
                Assert.Contains(origin.Requests, request => request.StartsWith("POST /b HTTP/1.1"));

                // curl sends its second request on the same connection
                string proxyOption = " -x http://127.0.0.1:" + proxy.Port + " ";
                // curl prints both bodies with no separator: "hello" then "echo:x=1234". -d makes
                // the second request a POST.
                Assert.Equal("helloecho:x=1234", Loopback.Curl(proxyOption + url + "/c --next" + proxyOption + "-d x=1234 " + url + "/d"));
            }
        }

        [Fact]
        public void ConnectTunnelReachesATlsServer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            int tlsPort = Loopback.FreePort();
            // WaitForExit makes sure key.pem and cert.pem exist before s_server reads them. curl's
            // -k skips checking the self-signed certificate.
            Run("req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=localhost", folder).WaitForExit();
            using (var proxy = new ProxyProcess())
            using (var server = Run("s_server -quiet -www -accept " + tlsPort + " -cert cert.pem -key key.pem", folder))
            {
                try
                {
                    // The proxy is already up; only the TLS server may still be starting.
                    Loopback.WaitForPort(tlsPort);
                    string answer = Loopback.Curl("-k -x http://127.0.0.1:" + proxy.Port + " https://localhost:" + tlsPort + "/");
                    // The -www status page holds the s_server command line.
                    Assert.Contains("s_server", answer);
                }
                finally { server.Kill(); Directory.Delete(folder, true); }
            }
        }

        static Process Run(string openSslArguments, string folder)
        {
            return Process.Start(new ProcessStartInfo("openssl", openSslArguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        }

        [Fact]
        public void ErrorsTheProxyAnswersItself()
        {
            using (var proxy = new ProxyProcess())
            {
                Func<string, string> send = raw => Loopback.Send(proxy.Port, raw)[0];
                // A request line without method, URI and version gets 400.
                Assert.StartsWith("HTTP/1.1 400", send("GARBAGE\r\n\r\n"));
                // the answer has no length: the proxy must close the connection after it
                Assert.EndsWith("desired page.", Loopback.Curl("-i -x http://127.0.0.1:" + proxy.Port + " -X FOO http://127.0.0.1:1/"));
                // A request aimed at the proxy's own port is refused as a loop.
                Assert.StartsWith("HTTP/1.0 404 NOT FOUND (Proxy loop detected)", send("GET http://127.0.0.1:" + proxy.Port + "/ HTTP/1.1\r\n\r\n"));
                // The proxy answers this host itself, with no origin behind it.
                Assert.StartsWith("HTTP/1.1 200 OK", send("GET http://ms_proxy_auth_query/ HTTP/1.1\r\n\r\n"));

                // .invalid is a reserved top-level name that never resolves, so the proxy builds
                // its own 502 page.
                string unknown = send("GET http://no-such-host.invalid/ HTTP/1.1\r\nHost: no-such-host.invalid\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 502", unknown);
                Assert.Contains("<title>The site \"no-such-host.invalid\" cannot be contacted</title>", unknown);
            }
        }

        static HTTPRequestInfo2 Parse(string raw, out byte[] remaining, out RequestParseResult result)
        {
            // raw.Length is the byte count because the text is ASCII.
            return HTTPParser2.ParseRequest(Bytes(raw), raw.Length, out remaining, false, out result);
        }

        [Fact]
        public void ParserSplitsChunkedAndPipelinedRequests()
        {
            byte[] remaining;
            RequestParseResult result;
            // An HTTP/1.1 request without a Connection header, which the test expects to be
            // keep-alive.
            string first = "POST /up?x=1 HTTP/1.1\r\nHost: example.org:8080\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nabc\r\n0\r\n\r\n";
            HTTPRequestInfo2 request = Parse(first + "GET /next HTTP/1.1\r\n", out remaining, out result);

            Assert.Equal(RequestParseResult.Success, result);
            Assert.True(request.isMessageBodyFound && request.isMessageChunked && request.keepAlive);
            // The body keeps its chunk framing.
            Assert.Equal("3\r\nabc\r\n0\r\n\r\n", Encoding.ASCII.GetString(request.messageBody));
            // Bytes past the first message come back in remaining and are not dropped.
            Assert.Equal("GET /next HTTP/1.1\r\n", Encoding.ASCII.GetString(remaining));
            // The request line is origin-form, so host and port come from the Host header.
            Assert.Equal(new object[] { "example.org", 8080, "/up", "x=1", "http://example.org:8080/up?x=1" },
                new object[] { request.serverName, request.serverPort, request.httpQueryWithoutParams, request.httpQueryParams, request.absolutURL });

            // the next request is incomplete until its empty line; a bad line and an unknown method are refused
            Assert.False(HTTPParser2.ParseRequest(remaining, remaining.Length, out remaining, false, out result).isMessageBodyFound);
            // A request line without an HTTP version gives null and BadRequest.
            Assert.Null(Parse("GET /\r\n\r\n", out remaining, out result));
            Assert.Equal(RequestParseResult.BadRequest, result);
            Parse("BREW / HTTP/1.1\r\nHost: a\r\n\r\n", out remaining, out result);
            Assert.Equal(RequestParseResult.MethodNotAllowed, result);

            // ftp:// with credentials, CONNECT host:port
            request = Parse("GET ftp://u:p@files.example/pub HTTP/1.1\r\n\r\n", out remaining, out result);
            // The user and password stay out of serverName, and port 21 is used when none is
            // given.
            Assert.True(request.isFtpRequest && request.serverName == "files.example" && request.serverPort == 21);
            request = Parse("CONNECT files.example:8443 HTTP/1.1\r\n\r\n", out remaining, out result);
            // CONNECT carries host:port in place of a URL.
            Assert.True(request.isHTTPSRequest && request.serverName == "files.example" && request.serverPort == 8443);
        }

        [Fact]
        public void ParserRewritesHeadersAndTheRequestLine()
        {
            byte[] remaining;
            RequestParseResult result;
            string raw = "GET http://example.org/a HTTP/1.0\r\nHost: example.org\r\nProxy-Connection: keep-alive\r\nPragma: no-cache\r\nProxy-Authorization: Basic eA==\r\n\r\n";
            HTTPRequestInfo2 request = Parse(raw, out remaining, out result);

            Assert.True(request.keepAlive && request.requestCacheOptions.NoCache);
            Assert.Equal("http://example.org/a", request.headers["URL"]);
            request.ReplaceRequestAbsoulteURIWithAbsolutePath(" HTTP");
            // A null value removes the header; the result shows no Connection line.
            request.ChangeOrRemoveHeader("Proxy-Connection", "Connection", null);
            // The name matches in any letter case.
            request.ChangeOrRemoveHeader("proxy-authorization", null, null);
            request.ChangeOrRemoveHeader("Pragma", "Via", "1.1 proxy");
            Assert.Equal("GET /a HTTP/1.0\r\nHost: example.org\r\nVia: 1.1 proxy\r\n\r\n", Encoding.ASCII.GetString(request.RecomposeRequest()));

            // HEAD, 204 and 304 answers have no body; one without length ends with the connection
            var head = new LandeTroCache.RequestCachability(false, false, false, null, "HEAD", false);
            // 19 is the length of "HTTP/1.1 200 OK\r\n\r\n". After a HEAD, an answer without a
            // length has no body and keeps the connection.
            Assert.True(HTTPParser2.ParseResponse(Bytes("HTTP/1.1 200 OK\r\n\r\n"), 19, false, head).keepAlive);
            // 21 adds "ab". After a GET, the body runs to the end of the data and the connection
            // is not kept.
            HTTPResponseInfo2 response = HTTPParser2.ParseResponse(Bytes("HTTP/1.1 200 OK\r\n\r\nab"), 21, false, request.requestCacheOptions);
            Assert.False(response.keepAlive);
            Assert.Equal("ab", Encoding.ASCII.GetString(response.messageBody));
        }
    }
}
