namespace RenneDor
{
    /// <summary>
    /// Asks the client for the login of an FTP site that refused the one tried (HTTP Basic authentication).
    /// </summary>
    public static class FtpAutentificator
    {
        /// <summary>
        /// With Basic credentials in the request other than the ones refused, logs in with them and sends the
        /// client the requested path (true); otherwise response is a 401 asking for the FTP site's login (false).
        /// </summary>
        public static bool AuthenticateBasic(HTTPRequestInfo2 request, FTPDialog ftpDialog, string dialogID, out string response, out bool close)
        {
            response = null;
            close = true;

            string[] login = FTPDialog.GetBasicCredentials(request);
            if (login != null && (login[0] != ftpDialog.userName || login[1] != ftpDialog.password))
            {
                ftpDialog.userName = login[0];
                ftpDialog.password = login[1];
                string error = "";
                if (ftpDialog.OpenFtpConnection("ftp://" + request.serverName, ref error))
                {
                    int resultCode;
                    ftpDialog.GetFtpFileList(request.httpQuery, out resultCode);
                    close = resultCode != 0;
                    return true;
                }
            }

            Log.LogInfoID(LogLevel.Info, dialogID, "FTP site {0} needs a login: asking the client for it", request.serverName);

            string body = "<html><body><h1>401 Unauthorized</h1>The FTP site " + System.Net.WebUtility.HtmlEncode(request.serverName) + " needs a user name and password.</body></html>";
            response = "HTTP/1.1 401 Unauthorized\r\nProxy-agent: RenneDor/1.1\r\nWWW-Authenticate: Basic realm=\"FTP " + request.serverName + "\"\r\n" +
                "Content-Type: text/html\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n" + body;
            return false;
        }
    }
}
