using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ProxyEngine.Tests
{
    /// <summary>
    /// ftp:// through the proxy against a loopback pyftpdlib server (Debian package python3-pyftpdlib)
    /// serving dir/file.txt, anonymous or with the login user/pass only.
    /// </summary>
    public class FtpTests
    {
        sealed class FtpServer : IDisposable
        {
            /// <summary>
            /// The port is taken before the server starts, and the script is told to bind it.
            /// </summary>
            public readonly int Port = Loopback.FreePort();
            readonly string root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
            readonly Process process;

            public FtpServer(bool login)
            {
                Directory.CreateDirectory(Path.Combine(root, "dir", "sub"));
                File.WriteAllText(Path.Combine(root, "dir", "file.txt"), "hello over ftp");
                // argv[1] is the port and argv[2] the root, served as the home of the anonymous
                // user or of user/pass. The empty "sub" must still show in the listing.
                string script = "import sys\nfrom pyftpdlib.authorizers import DummyAuthorizer\nfrom pyftpdlib.handlers import FTPHandler\nfrom pyftpdlib.servers import FTPServer\n" +
                    "a = DummyAuthorizer()\n" + (login ? "a.add_user('user', 'pass', sys.argv[2])\n" : "a.add_anonymous(sys.argv[2])\n") +
                    "FTPHandler.authorizer = a\nFTPServer(('127.0.0.1', int(sys.argv[1])), FTPHandler).serve_forever()\n";
                File.WriteAllText(Path.Combine(root, "server.py"), script);
                process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "server.py " + Port + " " + root) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardError = true });
                // Standard error is read and dropped, so a full pipe never blocks the server's
                // writes.
                process.ErrorDataReceived += (s, e) => { };
                process.BeginErrorReadLine();
                Loopback.WaitForPort(Port);
            }

            public void Dispose()
            {
                // WaitForExit lets the process end before its root directory is deleted.
                process.Kill();
                process.WaitForExit();
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void DirectoryComesAsHtmlListingAndFileAsItsBytes()
        {
            using (var ftp = new FtpServer(false))
            using (var proxy = new ProxyProcess())
            {
                string listing = Loopback.Curl("-i -x http://127.0.0.1:" + proxy.Port + " ftp://127.0.0.1:" + ftp.Port + "/dir/");
                Assert.Contains("200 OK", listing);
                // Links are absolute paths, and directories end in "/".
                Assert.Contains("<a href=\"/dir/file.txt\">file.txt</a>", listing);
                Assert.Contains("<a href=\"/dir/sub/\">sub</a>", listing);
                // Without -i, curl's output is the file's bytes alone.
                Assert.Equal("hello over ftp", Loopback.Curl("-x http://127.0.0.1:" + proxy.Port + " ftp://127.0.0.1:" + ftp.Port + "/dir/file.txt"));
            }
        }

        [Fact]
        public void LoginFromUrlOrBasicCredentialsElseA401()
        {
            using (var ftp = new FtpServer(true))
            using (var proxy = new ProxyProcess())
            {
                string curl = "-i -x http://127.0.0.1:" + proxy.Port + " ";
                string site = "127.0.0.1:" + ftp.Port + "/dir/";
                // With no credentials, the proxy answers an HTTP 401 carrying a Basic challenge,
                // not an FTP error.
                string refused = Loopback.Curl(curl + "ftp://" + site);
                Assert.Contains("401 Unauthorized", refused);
                Assert.Contains("WWW-Authenticate: Basic", refused);
                Assert.Contains("file.txt</a>", Loopback.Curl(curl + "ftp://user:pass@" + site));
                // The Basic header is an alternative to credentials in the URL.
                Assert.Contains("file.txt</a>", Loopback.Curl(curl + "-H \"Authorization: Basic dXNlcjpwYXNz\" ftp://" + site));
                Assert.Contains("401 Unauthorized", Loopback.Curl(curl + "ftp://user:wrong@" + site));
            }
        }

        [Fact]
        public void HostWithoutFtpServerGetsThe404Page()
        {
            using (var proxy = new ProxyProcess())
            {
                // Nothing listens on a freshly freed port, so the proxy finds no FTP server.
                string answer = Loopback.Curl("-i -x http://127.0.0.1:" + proxy.Port + " ftp://127.0.0.1:" + Loopback.FreePort() + "/dir/");
                Assert.Contains("404 Not Found", answer);
            }
        }
    }
}
