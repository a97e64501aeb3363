namespace RenneDor
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Serves the proxy auto-configuration file (wpad.dat) over HTTP on the port WPAD clients ask,
    /// naming the proxy by its IP (useProxyAsIP) or by its host name, and localPort.
    /// </summary>
    public class WPADSetup : MarshalByRefObject
    {
        /// <summary>
        /// WPAD clients fetch wpad.dat over plain HTTP on port 80, whatever port the proxy itself
        /// listens on.
        /// </summary>
        private const int WpadPort = 80;

        /// <summary>
        /// Read on every request, so a new value shows in the next answer.
        /// </summary>
        public int localPort;

        protected bool useProxyAsIP;
        protected string logFilePath;
        protected TcpListener listener;

        public WPADSetup(int proxyPort, bool useProxyAsIP, string path, string logPath)
        {
            localPort = proxyPort;
            this.useProxyAsIP = useProxyAsIP;
            if (!string.IsNullOrEmpty(logPath))
                logFilePath = Path.Combine(logPath, "wpadlog.txt");

            listener = new TcpListener(IPAddress.Any, WpadPort);
            // Set before Start binds the socket, so a restart can take port 80 again while old
            // connections linger.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            // A background thread does not keep the process alive.
            new Thread(ProcessMessages) { IsBackground = true }.Start();
            LogWpad("WPAD service started on port {0} for proxy port {1}", WpadPort, proxyPort);
        }

        private void ProcessMessages()
        {
            try
            {
                while (true)
                {
                    // Clients are served one at a time; a stalled one holds up the rest for up to
                    // the receive timeout.
                    using (Socket client = listener.AcceptSocket())
                    {
                        try
                        {
                            AnswerRequest(client);
                        }
                        catch (Exception e)
                        {
                            LogWpad("ERROR answering a WPAD request: {0}", e.Message);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // StopProcessingMessages stopped the listener.
            }
        }

        private void AnswerRequest(Socket client)
        {
            // A Receive that waits 5000 ms throws; the catch around AnswerRequest logs it and the
            // loop goes on.
            client.ReceiveTimeout = 5000;
            var request = new StringBuilder();
            var buffer = new byte[4096];
            int read;
            // Reads until the blank line ending the headers, or until the peer closes; any body is
            // ignored.
            while (request.ToString().IndexOf("\r\n\r\n") < 0 && (read = client.Receive(buffer)) > 0)
                request.Append(Encoding.ASCII.GetString(buffer, 0, read));

            // "GET /wpad.dat HTTP/1.1" splits into three parts, and part 1 is the path; EndsWith
            // also matches "/x/wpad.dat".
            string[] requestLine = request.ToString().Split(' ');
            string response;
            if (requestLine.Length > 1 && requestLine[1].EndsWith("wpad.dat", StringComparison.OrdinalIgnoreCase))
            {
                // With the listener on all addresses, LocalEndPoint is the address this client
                // reached, so the client gets an address it can route to.
                string address = useProxyAsIP ? ((IPEndPoint)client.LocalEndPoint).Address.ToString() : Dns.GetHostName();
                string pac = "function FindProxyForURL(url, host)\r\n{\r\n    return \"PROXY " + address + ":" + localPort + "\";\r\n}\r\n";
                // Content-Length counts characters; ASCII makes one byte per character, so the
                // count matches what is sent.
                response = "HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\nContent-Length: " + pac.Length + "\r\nConnection: close\r\n\r\n" + pac;
            }
            else
                response = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";

            client.Send(Encoding.ASCII.GetBytes(response));
            // "HTTP/1.1 " is 9 characters, so the 3 after it are the status code, "200" or "404".
            LogWpad("{0} {1}", requestLine.Length > 1 ? requestLine[1] : "", response.Substring(9, 3));
        }

        private void LogWpad(string template, params object[] args)
        {
            if (logFilePath == null)
                return;
            try
            {
                // Serialises appends from the accept thread and from the thread calling
                // StopProcessingMessages.
                lock (this)
                    File.AppendAllText(logFilePath, string.Format("{0:dd/MM/yyyy HH:mm:ss.fff} ", DateTime.Now) + string.Format(template, args) + Environment.NewLine);
            }
            catch (Exception e)
            {
                Log.LogInfo(LogLevel.Warning, "ERROR writing the WPAD log {0}: {1}", logFilePath, e.Message);
            }
        }

        public void StopProcessingMessages()
        {
            // Stopping the listener makes the blocked AcceptSocket throw, which ends
            // ProcessMessages through its outer catch.
            listener.Stop();
            LogWpad("WPAD service stopped");
        }
    }
}
