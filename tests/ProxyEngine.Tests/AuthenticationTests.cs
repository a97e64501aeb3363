using System;
using System.IO;
using System.Threading;
using CommonDefinitions;
using RenneDor;
using Xunit;

namespace ProxyEngine.Tests
{
    /// <summary>Proxy authentication, tried with curl from 127.0.0.2 (127.0.0.1 is let through by design).</summary>
    public class AuthenticationTests
    {
        /// <summary>
        /// Every test here has one known user, alice with password secret.
        /// </summary>
        static ProxyProcess Start(string elements)
        {
            var proxy = new ProxyProcess(elements);
            File.WriteAllText(Path.Combine(proxy.Folder, "Data", "users.txt"), "alice:secret\n");
            return proxy;
        }

        static string Curl(ProxyProcess proxy, string from, string arguments, Origin origin)
        {
            // --interface fixes curl's source address, which is the client IP the proxy judges.
            return Loopback.Curl("-i --interface " + from + " -x 127.0.0.1:" + proxy.Port + " " + arguments + " http://127.0.0.1:" + origin.Port + "/a");
        }

        [Fact]
        public void BasicAsksForCredentialsAndLetsAKnownUserThrough()
        {
            using (var origin = new Origin("hello"))
            using (var proxy = Start("<AuthenticationType>BasicAuthentication</AuthenticationType>"))
            {
                string none = Curl(proxy, "127.0.0.2", "", origin);
                Assert.Contains("407", none);
                Assert.Contains("Proxy-Authenticate: Basic", none);
                Assert.Contains("407", Curl(proxy, "127.0.0.2", "-U alice:wrong", origin));
                Assert.Contains("hello", Curl(proxy, "127.0.0.2", "-U alice:secret", origin));
                Assert.Contains("alice", proxy.Log());
                // Only the accepted request reaches the origin; the two refused ones never do.
                Assert.Single(origin.Requests);
            }
        }

        [Fact]
        public void NtlmExchangeLetsAKnownUserThroughAndRefusesAnUnknownOne()
        {
            using (var origin = new Origin("hello"))
            using (var proxy = Start("<AuthenticationType>IntegratedWindows</AuthenticationType>"))
            {
                Assert.Contains("hello", Curl(proxy, "127.0.0.2", "--proxy-ntlm -U alice:secret", origin));
                Assert.Contains("407", Curl(proxy, "127.0.0.2", "--proxy-ntlm -U mallory:secret", origin));
                Assert.Contains("407", Curl(proxy, "127.0.0.2", "--proxy-ntlm -U alice:wrong", origin));
                // Only the accepted request reaches the origin; the two refused ones never do.
                Assert.Single(origin.Requests);
            }
        }

        [Fact]
        public void ExceptedClientRangesAndHostsPassWithoutCredentials()
        {
            using (var origin = new Origin("hello"))
            {
                using (var proxy = Start("<AuthenticationType>BasicAuthentication</AuthenticationType><IPRangesThatWillNotBeAuthenticated>" +
                    "<IPRange><First>127.0.0.2</First><Last>127.0.0.4</Last></IPRange></IPRangesThatWillNotBeAuthenticated>"))
                {
                    Assert.Contains("hello", Curl(proxy, "127.0.0.4", "", origin));
                    Assert.Contains("407", Curl(proxy, "127.0.0.5", "", origin));
                }
                using (var proxy = Start("<AuthenticationType>BasicAuthentication</AuthenticationType><HostsThatWillNotBeAuthenticated>" +
                    "<string>0.0.1</string></HostsThatWillNotBeAuthenticated>"))
                {
                    // the listed host passes; a host off the list, later on the same connection, is asked for credentials
                    string both = Loopback.Curl("-i --interface 127.0.0.5 -x 127.0.0.1:" + proxy.Port + " http://127.0.0.1:" + origin.Port + "/a http://localhost:" + origin.Port + "/a");
                    Assert.Contains("hello", both);
                    Assert.Contains("407", both);
                }
            }
        }

        [Fact]
        public void WithoutSocketOrientedAuthenticationTheNtlmUserOfAnIPIsRememberedUntilInactive()
        {
            // A private registry folder set through MONO_REGISTRY_PATH turns
            // SocketOrientedAuthentication off for this run only; finally clears the variable and
            // deletes the folder.
            string registry = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N"));
            string key = Path.Combine(registry, "LocalMachine", "software", "landetro", "webmonitor");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"debug\" type=\"int\">0</value>" +
                "<value name=\"SocketOrientedAuthentication\" type=\"int\">0</value></values>");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            try
            {
                using (var origin = new Origin("hello"))
                using (var proxy = Start("<AuthenticationType>IntegratedWindows</AuthenticationType>" +
                    "<AuthenticationCacheInactiveUsersRemovalSec>2</AuthenticationCacheInactiveUsersRemovalSec>"))
                {
                    Assert.Contains("hello", Curl(proxy, "127.0.0.2", "--proxy-ntlm -U alice:secret", origin));
                    // No credentials, yet it passes: the user is remembered per client IP, not per
                    // connection.
                    Assert.Contains("hello", Curl(proxy, "127.0.0.2", "", origin));
                    Assert.Contains("407", Curl(proxy, "127.0.0.3", "", origin));
                    // 3.5 s is past the 2-second inactivity limit, with margin for the removal to
                    // run.
                    Thread.Sleep(3500);
                    Assert.Contains("407", Curl(proxy, "127.0.0.2", "", origin));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                Directory.Delete(registry, true);
            }
        }

        [Fact]
        public void TransparentClientAuthenticatesAtTheRedirectUrlAndThenPasses()
        {
            // The proxy opens this port after starting, hence the wait below.
            int transparent = Loopback.FreePort();
            using (var origin = new Origin("hello"))
            using (var proxy = Start("<IsTransparentProxyActive>true</IsTransparentProxyActive><TransparentProxyPort>" + transparent +
                "</TransparentProxyPort><IsTransparentAuthEnabled>true</IsTransparentAuthEnabled>" +
                "<TransparentAuthenticationType>BasicAuthentication</TransparentAuthenticationType>"))
            {
                Loopback.WaitForPort(transparent);
                // the client's connections to the origin land on the transparent port, as a redirecting router would send them
                string transparently = "-i -L --interface 127.0.0.2 --connect-to 127.0.0.1:" + origin.Port + ":127.0.0.1:" + transparent +
                    " http://127.0.0.1:" + origin.Port + "/a ";
                string none = Loopback.Curl(transparently);
                Assert.Contains("Location: http://127.0.0.1:" + transparent + "/7AAA391F-", none);
                Assert.Contains("WWW-Authenticate: Basic", none);
                Assert.Empty(origin.Requests);

                // --location-trusted lets curl send the credentials to the redirect target too.
                string signedIn = Loopback.Curl(transparently + "--location-trusted -u alice:secret");
                Assert.Contains("Location: http://127.0.0.1:" + origin.Port + "/a", signedIn);
                Assert.Contains("hello", signedIn);
                // Once signed in, the same client IP passes without credentials.
                Assert.Contains("hello", Loopback.Curl(transparently));
            }
        }

        [Fact]
        public void IPRangeHoldsItsBoundsOnly()
        {
            // The range crosses an octet boundary, so the comparison must span the whole address,
            // not only the last octet.
            var range = new IPRange { First = "10.0.0.250", Last = "10.0.1.5" };
            Assert.True(IPRange.IsInRange("10.0.0.250", range));
            Assert.True(IPRange.IsInRange("10.0.1.0", range));
            Assert.True(IPRange.IsInRange("10.0.1.5", range));
            Assert.False(IPRange.IsInRange("10.0.0.249", range));
            Assert.False(IPRange.IsInRange("10.0.1.6", range));
            Assert.False(IPRange.IsInRange("::1", range));
            Assert.False(IPRange.IsInRange("not an address", range));
        }

        class FakeTimer : ITimer
        {
            public double Interval { get; set; }
            public bool AutoReset { get; set; }
            public event Action ElapsedHandler;
            public void Start() { }
            public void Stop() { }
            public void DoAction() { ElapsedHandler(); }
        }

        class FakeClock : ITimeProvider
        {
            public DateTime Now = new DateTime(2020, 1, 1);
            public DateTime GetCurrentTime() { return Now; }
        }

        /// <summary>
        /// Setting AutoReset false twice must still give a one-shot timer; 500 ms covers ten 50 ms
        /// intervals, so a repeating timer would count more than one tick.
        /// </summary>
        [Fact]
        public void TimerTicksOnceWhateverItsAutoResetSettings()
        {
            var timer = new TimersTimer { Interval = 50 };
            int ticks = 0;
            timer.ElapsedHandler += () => Interlocked.Increment(ref ticks);
            timer.AutoReset = false;
            timer.AutoReset = false;
            timer.Start();
            Thread.Sleep(500);
            timer.Dispose();
            Assert.Equal(1, ticks);
        }

        [Fact]
        public void CacheForgetsAClientAfterItsInactivity()
        {
            var timer = new FakeTimer();
            var clock = new FakeClock();
            // 60 s inactivity limit; the fake clock and timer decide when time passes and when
            // eviction runs.
            var cache = new AuthenticatedUsersCache(TimeSpan.FromSeconds(60), timer, clock);
            cache.AddAuthenticatedClient("10.0.0.1", "alice", "DOM", IntPtr.Zero);
            cache.AddAuthenticatedClient("10.0.0.2", "bob", "", IntPtr.Zero);

            clock.Now = clock.Now.AddSeconds(50);
            string user, domain;
            IntPtr token;
            Assert.True(cache.GetAuthenticatedClient("10.0.0.1", out user, out domain, out token));
            Assert.Equal("DOM\\alice", domain + "\\" + user);

            clock.Now = clock.Now.AddSeconds(50);
            timer.DoAction();
            Assert.True(cache.IsAuthenticated("10.0.0.1"));
            Assert.False(cache.IsAuthenticated("10.0.0.2"));

            // 61 s past the last use is over the limit; with no timer tick, the lookup itself must
            // reject the stale entry.
            clock.Now = clock.Now.AddSeconds(61);
            Assert.False(cache.GetAuthenticatedClient("10.0.0.1", out user, out domain, out token));
            cache.Terminate();
        }
    }
}
