namespace RenneDor
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    /// <summary>
    /// Answers an ftp:// request of a proxy client: logs in to the FTP server (FtpWebRequest) and
    /// sends a directory as an HTML listing, a file as its bytes, each as an HTTP response.
    /// </summary>
    public class FTPDialog
    {
        public event OnSendingFTPResponseHandle SendFTPDataToClient;

        protected string dialogID;

        // the login tried by OpenFtpConnection; anonymous unless the request brings one
        public string userName = "anonymous";
        public string password = "anonymous@";

        // server port of the request: the caller's url names only the host
        protected int serverPort = 21;

        protected string serverUrl;

        protected volatile bool stopped;

        protected volatile FtpWebRequest currentRequest;

        public FTPDialog(string dialogID)
        {
            this.dialogID = dialogID;
        }

        /// <summary>
        /// Takes the login from the URL (ftp://user:pass@host/), else from a Basic Authorization header, else anonymous.
        /// </summary>
        public void ProcessFTPCredentials(HTTPRequestInfo2 request)
        {
            this.userName = "anonymous";
            this.password = "anonymous@";
            this.serverPort = request.serverPort > 0 ? request.serverPort : 21;

            string url = request.absolutURL != null && request.absolutURL.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? request.absolutURL : request.httpQuery;
            Uri uri;
            int start = url == null ? -1 : url.IndexOf("ftp://", StringComparison.OrdinalIgnoreCase);
            if (start >= 0 && Uri.TryCreate(url.Substring(start).Split(' ')[0], UriKind.Absolute, out uri) && uri.UserInfo.Length > 0)
            {
                string[] login = uri.UserInfo.Split(new[] { ':' }, 2);
                this.userName = Uri.UnescapeDataString(login[0]);
                this.password = login.Length > 1 ? Uri.UnescapeDataString(login[1]) : "";
            }
            else
            {
                string[] login = GetBasicCredentials(request);
                if (login != null)
                {
                    this.userName = login[0];
                    this.password = login[1];
                }
            }

            Log.LogInfoID(LogLevel.Info, dialogID, "FTP login for this request: user {0}", this.userName);
        }

        /// <summary>
        /// user and password of a Basic Authorization header, null without one
        /// </summary>
        public static string[] GetBasicCredentials(HTTPRequestInfo2 request)
        {
            string authorization;
            if (!request.headers.TryGetValue("Authorization", out authorization) ||
                !authorization.Trim().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Trim().Substring(6).Trim()));
                int colon = decoded.IndexOf(':');
                return colon < 0 ? new[] { decoded, "" } : new[] { decoded.Substring(0, colon), decoded.Substring(colon + 1) };
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Logs in to the FTP server of url (ftp://host); on failure error holds the reason with the server's code, e.g. "(530)".
        /// </summary>
        public bool OpenFtpConnection(string url, ref string error)
        {
            this.stopped = false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                error = "Invalid FTP address " + url;
                return false;
            }

            this.serverUrl = "ftp://" + uri.Host + ":" + (uri.IsDefaultPort ? this.serverPort : uri.Port);

            try
            {
                using (GetResponse("/", WebRequestMethods.Ftp.PrintWorkingDirectory))
                {
                }
                Log.LogInfoID(LogLevel.Info, dialogID, "FTP login to {0} as {1} succeeded", this.serverUrl, this.userName);
                return true;
            }
            catch (WebException eError)
            {
                error = eError.Message;
                Log.LogInfoID(LogLevel.Warning, dialogID, "WARNING: FTP login to {0} as {1} failed: {2}", this.serverUrl, this.userName, error);
                return false;
            }
        }

        /// <summary>
        /// Sends the client the file at path, or the listing of the directory at path, as an HTTP response.
        /// Each answer ends the transfer (resultCode 1): the dialog closes, and the answer says "Connection: close".
        /// </summary>
        public void GetFtpFileList(string path, out int resultCode)
        {
            resultCode = 1;

            int start = path.IndexOf("ftp://", StringComparison.OrdinalIgnoreCase);
            if (start >= 0)
            {
                path = new Uri(path.Substring(start).Split(' ')[0]).AbsolutePath;
            }
            path = path.Split('?')[0];
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }

            try
            {
                FtpWebResponse file = null;
                if (!path.EndsWith("/"))
                {
                    try
                    {
                        file = GetResponse(path, WebRequestMethods.Ftp.DownloadFile);
                    }
                    catch (WebException eError)
                    {
                        // 550: not a file, try the path as a directory
                        if (eError.Message.IndexOf("(550") < 0)
                        {
                            throw;
                        }
                    }
                }

                if (file != null)
                {
                    SendFile(file);
                }
                else
                {
                    SendListing(path.EndsWith("/") ? path : path + "/");
                }
            }
            catch (Exception eError)
            {
                Log.LogInfoID(LogLevel.Warning, dialogID, "WARNING: FTP transfer of {0} failed: {1}", path, eError.Message);
                if (!this.stopped)
                {
                    byte[] body = Encoding.UTF8.GetBytes(WebUtility.HtmlEncode(eError.Message));
                    Send(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nProxy-agent: RenneDor/1.1\r\nContent-Type: text/html\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n"));
                    Send(body);
                }
            }
        }

        protected void SendFile(FtpWebResponse response)
        {
            using (response)
            using (var stream = response.GetResponseStream())
            {
                // the size is not known beforehand: the file goes in chunks
                Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nProxy-agent: RenneDor/1.1\r\nContent-Type: application/octet-stream\r\nConnection: close\r\nTransfer-Encoding: chunked\r\n\r\n"));
                byte[] buffer = new byte[32768 + 12];
                int read;
                while (!this.stopped && (read = stream.Read(buffer, 8, 32768)) > 0)
                {
                    Encoding.ASCII.GetBytes(read.ToString("x6") + "\r\n", 0, 8, buffer, 0);
                    buffer[8 + read] = (byte)'\r';
                    buffer[9 + read] = (byte)'\n';
                    SendFTPDataToClient?.Invoke(buffer, read + 10);
                }
                Send(Encoding.ASCII.GetBytes("0\r\n\r\n"));
            }
        }

        protected void SendListing(string path)
        {
            string[] lines;
            using (var response = GetResponse(path, WebRequestMethods.Ftp.ListDirectoryDetails))
            {
                lines = new StreamReader(response.GetResponseStream()).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }

            string title = WebUtility.HtmlEncode(Uri.UnescapeDataString(path));
            var html = new StringBuilder("<html><head><meta charset=\"utf-8\"><title>Index of " + title + "</title></head><body><h1>Index of " + title + "</h1><ul>\n");
            foreach (string line in lines)
            {
                // unix format: "drwxr-xr-x 2 owner group 4096 Dec 14 06:33 name"; else the whole line is the name
                string[] fields = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                string name = fields.Length == 9 ? fields[8] : line.Trim();
                string link = Uri.EscapeDataString(name) + (line.StartsWith("d") && fields.Length == 9 ? "/" : "");
                html.AppendFormat("<li><a href=\"{0}{1}\">{2}</a></li>\n", path, link, WebUtility.HtmlEncode(name));
            }
            html.Append("</ul></body></html>\n");

            byte[] body = Encoding.UTF8.GetBytes(html.ToString());
            Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nProxy-agent: RenneDor/1.1\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n"));
            Send(body);
        }

        protected FtpWebResponse GetResponse(string path, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create(this.serverUrl + path);
            request.Method = method;
            request.Credentials = new NetworkCredential(this.userName, this.password);
            request.UseBinary = true;
            request.Proxy = null;
            this.currentRequest = request;
            return (FtpWebResponse)request.GetResponse();
        }

        protected void Send(byte[] data)
        {
            SendFTPDataToClient?.Invoke(data, data.Length);
        }

        public void StopDialog()
        {
            this.stopped = true;
            var request = this.currentRequest;
            if (request != null)
            {
                try
                {
                    request.Abort();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
