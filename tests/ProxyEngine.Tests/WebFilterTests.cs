using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using static HttpFilterFlags;

namespace ProxyEngine.Tests
{
    /// <summary>A test filter: rewrites a header and the URL, routes to the port in X-Route-To.</summary>
    public class RewritingFilter : IHttpFilter
    {
        /// <summary>
        /// wpxFlags asks for the routing notification; the return value asks for header
        /// notifications.
        /// </summary>
        public uint GetFilterVersion(out uint wpxFlags) { wpxFlags = WPX_NOTIFY_ROUTING; return SF_NOTIFY_PREPROC_HEADERS; }
        public uint HttpFilterProc(IntPtr pfc, uint notificationType, object notification)
        {
            if (notificationType == SF_NOTIFY_PREPROC_HEADERS)
            {
                Module1.SetHeader(pfc, "X-Filter", "rewritten");
                // The "URL" header rewrites the path that is sent to the server.
                Module1.SetHeader(pfc, "URL", "/rewritten");
            }
            else if (notification is HttpFilterRouting routing && !string.IsNullOrEmpty(Module1.GetHeader(pfc, "X-Route-To")))
            {
                routing.Server = "127.0.0.1";
                routing.Port = int.Parse(Module1.GetHeader(pfc, "X-Route-To"));
            }
            return SF_STATUS_REQ_NEXT_NOTIFICATION;
        }
        public void TerminateFilter() { }
    }

    /// <summary>A test filter: answers "error" with code 5; at the session's end writes the code the session recorded.</summary>
    public class ErrorFilter : IHttpFilter
    {
        public uint GetFilterVersion(out uint wpxFlags) { wpxFlags = 0; return SF_NOTIFY_PREPROC_HEADERS | SF_NOTIFY_END_OF_NET_SESSION; }
        public uint HttpFilterProc(IntPtr pfc, uint notificationType, object notification)
        {
            if (notificationType == SF_NOTIFY_END_OF_NET_SESSION)
            {
                // A relative path, so the file lands in Logs under the proxy's working folder.
                File.WriteAllText("Logs/error.txt", RenneDor.ProxyMonitor.webFilter.GetLastErrorCode(Marshal.ReadInt32(pfc, 12)).ToString());
                return SF_STATUS_REQ_NEXT_NOTIFICATION;
            }
            // The code is set before the error is returned; the session is expected to record 405.
            Module1.SetLastError(5);
            return SF_STATUS_REQ_ERROR;
        }
        public void TerminateFilter() { }
    }

    /// <summary>A filter for the in-process tests: asks for the given notifications and answers through a function.</summary>
    class ScriptFilter : IHttpFilter
    {
        public uint Flags;
        /// <summary>
        /// By default every notification is passed on.
        /// </summary>
        public Func<IntPtr, uint, uint> Answer = (pfc, type) => SF_STATUS_REQ_NEXT_NOTIFICATION;
        /// <summary>
        /// Types are kept in the order the filter was called.
        /// </summary>
        public readonly List<uint> Seen = new List<uint>();
        public uint GetFilterVersion(out uint wpxFlags) { wpxFlags = 0; return Flags; }
        public uint HttpFilterProc(IntPtr pfc, uint notificationType, object notification) { Seen.Add(notificationType); return Answer(pfc, notificationType); }
        public void TerminateFilter() { }
    }

    public class WebFilterTests
    {
        /// <summary>The program from a temp copy of the build output, its .config settings and block list written before it starts.</summary>
        sealed class FilteredProxy : IDisposable
        {
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "proxy-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Chosen before the configuration is written, so the file and the field agree.
            /// </summary>
            public readonly int Port = Loopback.FreePort();
            readonly Process process;

            public FilteredProxy(string filter, bool disabled = false, string blockedHosts = "")
            {
                string program = Path.GetDirectoryName(new Uri(typeof(RenneDor.ProxyMonitor).Assembly.CodeBase).LocalPath);
                foreach (string file in Directory.GetFiles(program, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(Folder, file.Substring(program.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                string config = Path.Combine(Folder, "ProxyEngine.exe.config");
                var settings = System.Xml.Linq.XDocument.Load(config);
                // Only these two settings change; the rest keep their build values. bool.ToString
                // gives "True" or "False".
                foreach (var setting in settings.Descendants("setting"))
                    if ((string)setting.Attribute("name") == "ProxyMonitorDisableFilter") setting.Element("value").Value = disabled.ToString();
                    else if ((string)setting.Attribute("name") == "ProxyMonitorFilter") setting.Element("value").Value = filter;
                settings.Save(config);
                // Written even when empty, so the filter finds a block list.
                File.WriteAllText(Path.Combine(Folder, "Data", "BlockedHosts.txt"), blockedHosts);
                File.WriteAllText(Path.Combine(Folder, "Data", "ProxyConfiguration.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ProxyConfiguration>\n" +
                    "<ProxyInterface>127.0.0.1</ProxyInterface><PortNumber>" + Port + "</PortNumber>\n</ProxyConfiguration>\n");
                var start = new ProcessStartInfo("mono", "ProxyEngine.exe") { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true };
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                process = Process.Start(start);
                Loopback.WaitForPort(Port);
            }

            /// <summary>The file in Logs/ once it holds the text (the filter writes after the client has gone), or what it holds after 10 s.</summary>
            public string Log(string name, string expected)
            {
                string path = Path.Combine(Folder, "Logs", name), text = "";
                // Checks up to 100 times, 100 ms apart. A missing file leaves text empty and keeps
                // waiting.
                for (int i = 0; i < 100 && !text.Contains(expected); i++, Thread.Sleep(100))
                    if (File.Exists(path))
                        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            text = new StreamReader(file).ReadToEnd();
                return text;
            }

            public void Dispose()
            {
                Process.Start("kill", "-INT " + process.Id).WaitForExit();
                if (!process.WaitForExit(15000)) process.Kill();
                try { Directory.Delete(Folder, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Assembly-qualified form, "type, assembly", as the ProxyMonitorFilter setting takes it.
        /// </summary>
        const string StandIn = "Stubs.BlockListFilter, ProxyEngine";

        static string Get(FilteredProxy proxy, string host, int port, string path, string extra = "")
        {
            // Absolute URL and a Host header with a port. Any extra headers must end with CRLF
            // before the empty line.
            return Loopback.Send(proxy.Port, "GET http://" + host + ":" + port + path + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n" + extra + "\r\n")[0];
        }

        [Fact]
        public void StandInRefusesListedHostAndLogsTheOthers()
        {
            using (var origin = new Origin("hello"))
            using (var proxy = new FilteredProxy(StandIn, blockedHosts: "# test\nlocalhost\n"))
            {
                string refused = Get(proxy, "localhost", origin.Port, "/a");
                Assert.StartsWith("HTTP/1.1 403", refused);
                Assert.Contains("refuses access to localhost", refused);
                // A refused host never reaches the origin.
                Assert.Empty(origin.Requests);

                // The same origin reached by address is not on the list.
                Assert.Contains("hello", Get(proxy, "127.0.0.1", origin.Port, "/b"));
                // Waits for the filter to write its line: method, host, URL, then status.
                Assert.Contains("GET 127.0.0.1 http://127.0.0.1:" + origin.Port + "/b 200 ", proxy.Log("filter.log", "/b 200"));
            }
        }

        [Fact]
        public void HeaderUrlAndRouteChangesReachTheServer()
        {
            using (var asked = new Origin("asked"))
            using (var routed = new Origin("routed"))
            using (var proxy = new FilteredProxy(typeof(RewritingFilter).AssemblyQualifiedName))
            {
                // Asked for one origin, answered by the one named in X-Route-To.
                Assert.Contains("routed", Get(proxy, "127.0.0.1", asked.Port, "/a", "X-Route-To: " + routed.Port + "\r\n"));
                Assert.Empty(asked.Requests);
                // The rewritten path and the added header reach the routed origin.
                Assert.StartsWith("GET /rewritten HTTP/1.1", routed.Requests[0]);
                Assert.Contains("X-Filter: rewritten", routed.Requests[0]);
            }
        }

        [Fact]
        public void FilterErrorEndsTheDialogAndRecords405()
        {
            using (var origin = new Origin("hello"))
            using (var proxy = new FilteredProxy(typeof(ErrorFilter).AssemblyQualifiedName))
            {
                // the client is not answered (its connection closes once waitForPipeMessagesToBeSentTimeout has passed)
                using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", proxy.Port))
                {
                    byte[] request = System.Text.Encoding.ASCII.GetBytes("GET http://127.0.0.1:" + origin.Port + "/a HTTP/1.1\r\nHost: 127.0.0.1:" + origin.Port + "\r\n\r\n");
                    client.GetStream().Write(request, 0, request.Length);
                    // Waits for the end of the session, when ErrorFilter writes the code.
                    Assert.Equal("405", proxy.Log("error.txt", "405"));
                    // Nothing was sent back to the client.
                    Assert.Equal(0, client.Available);
                }
                Assert.Empty(origin.Requests);
                Assert.Contains("THIS dialog will be aborted", proxy.Log("logs.txt", "Session destroyed"));
                Assert.Contains("There are still 0 sessions left", proxy.Log("logs.txt", "There are still 0 sessions left"));
            }
        }

        [Fact]
        public void DisabledFilterLetsTheSameRequestsPass()
        {
            using (var origin = new Origin("hello"))
            using (var proxy = new FilteredProxy(StandIn, disabled: true, blockedHosts: "localhost\n"))
            {
                Assert.Contains("hello", Get(proxy, "localhost", origin.Port, "/a"));
                // Exactly one request passed: the listed host is not refused while the filter is
                // off.
                Assert.Single(origin.Requests);
            }
        }

        static int Blocks()
        {
            // A private static counter read by reflection; a rename of the field breaks this.
            return (int)typeof(MemoryAllocator).GetField("m_blockCount", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void ConvertResultMapsTheFilterAnswers()
        {
            var filter = new ScriptFilter { Flags = SF_NOTIFY_PREPROC_HEADERS };
            Module1.Load(filter);
            var webFilter = new WebFilterInterface(false);
            try
            {
                // The session has to exist before ConvertResult can record a code on it.
                WebFilterInterface.GetOrAddSession(7);
                // NEXT_NOTIFICATION maps to 0 and FINISHED to 1.
                Assert.Equal(0, webFilter.ConvertResult(7, (int)SF_STATUS_REQ_NEXT_NOTIFICATION));
                Assert.Equal(1, webFilter.ConvertResult(7, (int)SF_STATUS_REQ_FINISHED));
                Module1.SetLastError(5);
                // ERROR maps to 2, and the last error set by the filter becomes the session's
                // code: 5 gives 405, 31 gives 500.
                Assert.Equal(2, webFilter.ConvertResult(7, (int)SF_STATUS_REQ_ERROR));
                Assert.Equal(405, webFilter.GetLastErrorCode(7));
                Module1.SetLastError(31);
                Assert.Equal(2, webFilter.ConvertResult(7, (int)SF_STATUS_REQ_ERROR));
                Assert.Equal(500, webFilter.GetLastErrorCode(7));
                // "handled" stops the filter for the request and ends the session
                Assert.Equal(3, webFilter.ConvertResult(7, (int)SF_STATUS_REQ_HANDLED_NOTIFICATION));
                Assert.Null(WebFilterInterface.GetSession(7));
            }
            finally { webFilter.Dispose(); }
        }

        [Fact]
        public void DisposingOneInterfaceKeepsTheSessionsOfAnother()
        {
            var first = new WebFilterInterface(false);
            var second = new WebFilterInterface(false);
            // Sessions are static, so they outlive the interface they were made through.
            WebFilterInterface.GetOrAddSession(9);
            first.Dispose();
            Assert.NotNull(WebFilterInterface.GetSession(9));
            second.Dispose();
        }

        [Fact]
        public void NotificationsAndMemoryFollowTheSession()
        {
            var filter = new ScriptFilter { Flags = SF_NOTIFY_PREPROC_HEADERS | SF_NOTIFY_END_OF_REQUEST };
            // the filter takes a block for the session and two for the request, then disables PREPROC_HEADERS for the session
            filter.Answer = (pfc, type) =>
            {
                if (type == SF_NOTIFY_PREPROC_HEADERS)
                {
                    Module1.AllocMem(pfc, 16, 0); Module1.AllocMem(pfc, 16, 1); Module1.AllocMem(pfc, 16, 1);
                    Module1.DisableNotifications(pfc, SF_NOTIFY_PREPROC_HEADERS);
                }
                return SF_STATUS_REQ_NEXT_NOTIFICATION;
            };
            Module1.Load(filter);
            var webFilter = new WebFilterInterface(false);
            try
            {
                var headers = new Dictionary<string, string> { { "Host", "a" } };
                bool overrideHeaders = false;
                byte[] data = new byte[1];
                int size = 1;
                // The counter is shared by every test in the process, so counts are taken relative
                // to this value.
                int before = Blocks();
                webFilter.OnBeginRequest(8, ref headers, null, ref overrideHeaders);
                // The filter never asked for raw data, so it is not called.
                webFilter.OnReadRawData(8, ref data, ref size); // not asked for
                // Disabled after the first call, so the filter is not called again.
                webFilter.OnBeginRequest(8, ref headers, null, ref overrideHeaders); // disabled
                Assert.Equal(new[] { SF_NOTIFY_PREPROC_HEADERS }, filter.Seen);
                // One block for the session and two for the request.
                Assert.Equal(before + 3, Blocks());
                webFilter.OnEndRequest(8);
                // Ending the request frees only its two blocks.
                Assert.Equal(before + 1, Blocks());
                webFilter.OnEndSession(8);
                // Ending the session frees its block and removes the session.
                Assert.Equal(before, Blocks());
                Assert.Null(WebFilterInterface.GetSession(8));
            }
            finally { webFilter.Dispose(); }
        }
    }
}
