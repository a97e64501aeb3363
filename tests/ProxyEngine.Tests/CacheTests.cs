using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LandeTroCache;
using Xunit;

namespace ProxyEngine.Tests
{
    public class CacheTests
    {
        const string CacheOn = "<IsCacheActive>true</IsCacheActive>";

        static byte[] Response(string headers, string body)
        {
            // Content-Length uses body.Length, which equals the byte count because the body is
            // ASCII.
            return Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n" + headers + "Content-Length: " + body.Length + "\r\n\r\n" + body);
        }

        static string Ask(ProxyProcess proxy, Origin origin, string path, string method = "GET")
        {
            // The request line carries the full URL, as a client sends to a proxy; a POST carries
            // a 1-byte body.
            return Loopback.Send(proxy.Port, method + " http://127.0.0.1:" + origin.Port + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + origin.Port +
                (method == "POST" ? "\r\nContent-Length: 1\r\n\r\nx" : "\r\n\r\n"))[0];
        }

        static string[] Seen(Origin origin, string path)
        {
            // The trailing space keeps "/a" from also matching "/ab".
            lock (origin.Requests) return origin.Requests.Where(r => r.StartsWith("GET " + path + " ") || r.StartsWith("POST " + path + " ")).ToArray();
        }

        [Fact]
        public void FreshResponseIsServedFromTheCache()
        {
            using (var origin = new Origin(request => Response("Cache-Control: max-age=600\r\n", "hello")))
            using (var proxy = new ProxyProcess(CacheOn))
            {
                Assert.EndsWith("hello", Ask(proxy, origin, "/a"));
                Assert.EndsWith("hello", Ask(proxy, origin, "/a"));
                Assert.Single(Seen(origin, "/a"));
            }
        }

        [Fact]
        public void StaleResponseIsRevalidated()
        {
            string current = "one";
            // The lambda reads current at call time, so changing current changes the origin's
            // answers; max-age=0 makes each stored copy stale at once.
            Func<string, byte[]> handler = request =>
                request.Contains("If-None-Match: \"" + current + "\"") ? Encoding.ASCII.GetBytes("HTTP/1.1 304 Not Modified\r\nETag: \"" + current + "\"\r\n\r\n")
                : Response("Cache-Control: max-age=0\r\nETag: \"" + current + "\"\r\n", "body-" + current);
            using (var origin = new Origin(handler))
            using (var proxy = new ProxyProcess(CacheOn))
            {
                Assert.EndsWith("body-one", Ask(proxy, origin, "/r"));
                // origin answers 304: the stored body goes to the client
                Assert.EndsWith("body-one", Ask(proxy, origin, "/r"));
                Assert.Contains("If-None-Match: \"one\"", Seen(origin, "/r")[1]);
                // origin answers 200: the new body goes to the client and replaces the stored one
                current = "two";
                Assert.EndsWith("body-two", Ask(proxy, origin, "/r"));
                Assert.EndsWith("body-two", Ask(proxy, origin, "/r"));
                string[] seen = Seen(origin, "/r");
                // All four asks reach the origin: two plain 200s and two conditional ones.
                Assert.Equal(4, seen.Length);
                Assert.Contains("If-None-Match: \"two\"", seen[3]);
            }
        }

        [Fact]
        public void UncachableResponsesAndHostsOffTheWhiteListGoToTheOrigin()
        {
            Func<string, byte[]> handler = request =>
                request.Contains("/nostore") ? Response("Cache-Control: no-store, max-age=600\r\n", "n")
                : request.Contains("/big") ? Response("Cache-Control: max-age=600\r\n", new string('b', 3000))
                : Response("Cache-Control: max-age=600\r\n", "p");
            using (var origin = new Origin(handler))
            {
                // The 3000-byte body is over the 2 KB (2048-byte) limit, so it is not stored;
                // no-store and POST are not stored either, so each second ask reaches the origin
                // again.
                using (var proxy = new ProxyProcess(CacheOn + "<MaxCacheSizeKb>2</MaxCacheSizeKb>"))
                    foreach (var ask in new[] { new[] { "/nostore", "GET" }, new[] { "/post", "POST" }, new[] { "/big", "GET" } })
                    {
                        Ask(proxy, origin, ask[0], ask[1]);
                        Assert.Contains("\r\n\r\n", Ask(proxy, origin, ask[0], ask[1]));
                        Assert.Equal(2, Seen(origin, ask[0]).Length);
                    }
                using (var proxy = new ProxyProcess(CacheOn + "<CacheWhiteList><string>example.org</string></CacheWhiteList>"))
                {
                    Ask(proxy, origin, "/listed");
                    Assert.EndsWith("p", Ask(proxy, origin, "/listed"));
                    Assert.Equal(2, Seen(origin, "/listed").Length);
                }
            }
        }

        [Fact]
        public void ReloadAndRestartKeepTheStoredResponses()
        {
            string store = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
            string config = CacheOn + "<ProxyCachePath>" + store + "</ProxyCachePath>";
            try
            {
                using (var origin = new Origin(request => Response("Cache-Control: max-age=600\r\n", "kept")))
                {
                    using (var proxy = new ProxyProcess(config))
                    {
                        Ask(proxy, origin, "/k");
                        // Writing the configuration triggers a reload; the loop waits up to 10 s
                        // (100 × 100 ms) for the new limit to be logged, then for the port to
                        // reopen.
                        proxy.WriteConfiguration(config + "<MaxCacheSizeKb>5000</MaxCacheSizeKb>");
                        for (int i = 0; i < 100 && !proxy.Log().Contains("limit 5000 KB"); i++) Thread.Sleep(100);
                        Loopback.WaitForPort(proxy.Port);
                        Assert.Contains("Cache closed", proxy.Log());
                        Assert.EndsWith("kept", Ask(proxy, origin, "/k"));
                    }
                    using (var proxy = new ProxyProcess(config))
                        Assert.EndsWith("kept", Ask(proxy, origin, "/k"));
                    // One origin hit across the reload and the restart: the response was kept in
                    // the store folder.
                    Assert.Single(Seen(origin, "/k"));
                }
            }
            finally
            {
                if (Directory.Exists(store)) Directory.Delete(store, true);
            }
        }

        /// <summary>
        /// Any one of max-age, Expires, ETag or Last-Modified makes a 200 to a GET storable;
        /// no-store, private, other statuses, POST, a no-store request or Authorization prevent it.
        /// </summary>
        [Theory]
        [InlineData("GET", "", 200, "Cache-Control: max-age=60", true)]
        [InlineData("GET", "", 200, "Expires: Thu, 01 Jan 2037 00:00:00 GMT", true)]
        [InlineData("GET", "", 200, "ETag: \"x\"", true)]
        [InlineData("GET", "", 200, "Last-Modified: Thu, 01 Jan 2015 00:00:00 GMT", true)]
        [InlineData("GET", "", 200, "Content-Type: text/plain", false)]
        [InlineData("GET", "", 200, "Cache-Control: no-store, max-age=60", false)]
        [InlineData("GET", "", 200, "Cache-Control: private, max-age=60", false)]
        [InlineData("GET", "", 404, "Cache-Control: max-age=60", false)]
        [InlineData("GET", "", 206, "Cache-Control: max-age=60", false)]
        [InlineData("POST", "", 200, "Cache-Control: max-age=60", false)]
        [InlineData("GET", "no-store", 200, "Cache-Control: max-age=60", false)]
        [InlineData("GET", "Authorization", 200, "Cache-Control: max-age=60", false)]
        public void ResponseCachability(string method, string request, int status, string responseHeader, bool cachable)
        {
            var options = new RequestCachability(false, request == "no-store", request == "Authorization", null, method, false);
            Assert.Equal(cachable, options.IsResponseCachable(status, Headers(responseHeader)));
        }

        static Dictionary<string, string> Headers(params string[] lines)
        {
            // Splits at the first colon only, so values that contain colons, like dates, stay
            // whole; keys are case-insensitive, as HTTP header names are.
            return lines.ToDictionary(l => l.Split(':')[0], l => l.Substring(l.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
