using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ProxyEngine.Tests
{
    /// <summary>
    /// A loopback HTTP origin: answers each request with what the handler returns, keeps the
    /// connection open for the next request, and records the requests it saw.
    /// </summary>
    public sealed class Origin : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads it back once Start has bound the
        /// listener.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<string, byte[]> handler;
        public readonly List<string> Requests = new List<string>();

        public Origin(Func<string, byte[]> handler)
        {
            this.handler = handler;
            listener.Start();
            // Each connection gets its own thread, so a kept-alive connection never holds up the
            // next accept. When Dispose stops the listener, AcceptTcpClient throws and the empty
            // catch ends the loop. Background threads don't keep the test run alive.
            new Thread(() => { try { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } } catch { } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// ASCII gives one byte per character, so body.Length is the byte count: "hello" gives
        /// Content-Length: 5.
        /// </summary>
        public Origin(string body) : this(request => Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\n\r\n" + body)) { }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        string request = Loopback.ReadMessage(stream);
                        // Null means the client closed the connection between requests, which ends
                        // this thread.
                        if (request == null) return;
                        // Several connection threads can add at the same time.
                        lock (Requests) Requests.Add(request);
                        byte[] response = handler(request);
                        stream.Write(response, 0, response.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Only stops accepting; connections already being served run on until their clients close.
        /// </summary>
        public void Dispose() { listener.Stop(); }
    }

    /// <summary>
    /// The program started from a temp folder holding a copy of the build output, with the
    /// given elements in its Data/ configuration file; Dispose stops it with Ctrl+C.
    /// </summary>
    public sealed class ProxyProcess : IDisposable
    {
        /// <summary>
        /// A new folder for each instance, so tests running side by side never share Data or Logs.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "proxy-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        readonly Process process;

        public ProxyProcess(string configElements = "", int port = 0)
        {
            Port = port == 0 ? Loopback.FreePort() : port;
            string program = Path.GetDirectoryName(new Uri(typeof(RenneDor.ProxyMonitor).Assembly.CodeBase).LocalPath);
            foreach (string file in Directory.GetFiles(program, "*", SearchOption.AllDirectories))
            {
                // Cuts the build folder and its separator to keep the relative path, so
                // "bin/Data/x.txt" becomes "Data/x.txt" under Folder.
                string target = Path.Combine(Folder, file.Substring(program.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Written before the start, so the program reads these elements when it comes up.
            WriteConfiguration(configElements);
            var start = new ProcessStartInfo("mono", "ProxyEngine.exe") { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true };
            // Mono then maps backslashes and ignores letter case in file paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(start);
            // The constructor returns only once the proxy accepts connections, or throws after
            // about 30 s.
            Loopback.WaitForPort(Port);
        }

        /// <summary>
        /// A non-zero port changes only the file; the Port field keeps the port the program was
        /// started on.
        /// </summary>
        public void WriteConfiguration(string configElements, int port = 0)
        {
            // Mono's watcher can miss a second write within the same second as the first.
            if (process != null) Thread.Sleep(2000);
            File.WriteAllText(Path.Combine(Folder, "Data", "ProxyConfiguration.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ProxyConfiguration>\n" +
                "<ProxyInterface>127.0.0.1</ProxyInterface><PortNumber>" + (port == 0 ? Port : port) + "</PortNumber>" + configElements + "\n</ProxyConfiguration>\n");
        }

        public string Log(string name = "logs.txt")
        {
            // FileShare.ReadWrite lets the file open while the program may still hold it for
            // writing.
            using (var file = new FileStream(Path.Combine(Folder, "Logs", name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(file).ReadToEnd();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // SIGINT acts like Ctrl+C, so the program shuts down on its own; it is killed
                // after 15 s.
                Process.Start("kill", "-INT " + process.Id).WaitForExit();
                if (!process.WaitForExit(15000)) process.Kill();
            }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    public static class Loopback
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Tries every 100 ms, 300 times (about 30 s). With open false it waits until a connection
        /// is refused.
        /// </summary>
        public static void WaitForPort(int port, bool open = true)
        {
            for (int i = 0; i < 300; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) if (open) return; }
                catch (SocketException) { if (!open) return; }
                Thread.Sleep(100);
            }
            throw new TimeoutException("port " + port + (open ? " never opened" : " never closed"));
        }

        /// <summary>Reads one HTTP message (head and a Content-Length or chunked body); null at the end of the stream.</summary>
        public static string ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            // Reads byte by byte, so nothing past the empty line is taken from the stream and the
            // next message on the connection stays unread.
            while (!Encoding.ASCII.GetString(message.ToArray()).Contains("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                // If the stream ends before the head does, this returns null when nothing was
                // read, or else the partial text.
                if (b < 0) return message.Length == 0 ? null : Encoding.ASCII.GetString(message.ToArray());
                message.WriteByte((byte)b);
            }
            string head = Encoding.ASCII.GetString(message.ToArray());
            // (?im): case-insensitive, and ^ matches at the start of each header line.
            // Content-Length is checked before chunked; with neither header the message ends at
            // its head.
            var length = System.Text.RegularExpressions.Regex.Match(head, @"(?im)^Content-Length:\s*(\d+)");
            if (length.Success)
                Copy(stream, message, int.Parse(length.Groups[1].Value));
            else if (System.Text.RegularExpressions.Regex.IsMatch(head, @"(?im)^Transfer-Encoding:\s*chunked"))
                while (true)
                {
                    string line = ReadLine(stream, message);
                    // The size is hex, and any ";extension" is dropped; Trim removes the '\r' that
                    // ReadLine keeps. "1a;x=y" gives 26.
                    int size = Convert.ToInt32(line.Split(';')[0].Trim(), 16);
                    Copy(stream, message, size);
                    // The CRLF after each chunk; after the zero chunk this is the final empty
                    // line.
                    ReadLine(stream, message);
                    if (size == 0) break;
                }
            return Encoding.ASCII.GetString(message.ToArray());
        }

        static string ReadLine(Stream stream, MemoryStream message)
        {
            var line = new StringBuilder();
            int b;
            // '\r' stays in the line and in the message.
            while ((b = stream.ReadByte()) >= 0 && b != '\n') { message.WriteByte((byte)b); line.Append((char)b); }
            // '\n' is added even when the stream ended without one.
            message.WriteByte((byte)'\n');
            return line.ToString();
        }

        static void Copy(Stream stream, MemoryStream message, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0) throw new IOException("body cut short");
            message.Write(buffer, 0, count);
        }

        /// <summary>Sends raw requests over one connection to the proxy and reads as many answers.</summary>
        public static string[] Send(int port, string raw, int answers = 1)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                // A missing answer fails after 15 s with an IOException instead of hanging the
                // test.
                stream.ReadTimeout = 15000;
                byte[] data = Encoding.ASCII.GetBytes(raw);
                stream.Write(data, 0, data.Length);
                var result = new string[answers];
                // Answers are read in the order the requests were written.
                for (int i = 0; i < answers; i++) result[i] = ReadMessage(stream);
                return result;
            }
        }

        /// <summary>Runs curl with the given arguments and returns what it printed (stdout, then stderr).</summary>
        public static string Curl(string arguments)
        {
            // -s hides the progress meter and -S still prints errors; --max-time caps a stuck
            // transfer at 20 s.
            var start = new ProcessStartInfo("curl", "-s -S --max-time 20 " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var curl = Process.Start(start))
            {
                // A curl error message ends up in the returned text, so a failing assertion shows
                // it.
                string output = curl.StandardOutput.ReadToEnd() + curl.StandardError.ReadToEnd();
                curl.WaitForExit();
                return output;
            }
        }
    }
}
