// Stand-in for the web filter: the real one is a native ISAPI filter plug-in of another program,
// not in this repository. This plain one refuses requests to the hosts listed in
// Data/BlockedHosts.txt (one a line, # starts a comment) with a 403 page written to the client,
// writes one line per request to Logs/filter.log, and passes all else.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public class BlockListFilter : IHttpFilter
    {
        private const string ListFile = "Data/BlockedHosts.txt";
        private const string LogFile = "Logs/filter.log";

        private HashSet<string> blockedHosts = new HashSet<string>();

        public uint GetFilterVersion(out uint wpxFlags)
        {
            if (File.Exists(ListFile))
            {
                blockedHosts = new HashSet<string>(File.ReadAllLines(ListFile).Select(line => line.Split('#')[0].Trim().ToLowerInvariant()).Where(host => host.Length > 0));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            wpxFlags = 0;
            return HttpFilterFlags.SF_NOTIFY_PREPROC_HEADERS | HttpFilterFlags.SF_NOTIFY_LOG;
        }

        public uint HttpFilterProc(IntPtr pfc, uint notificationType, object notification)
        {
            if (HttpFilterFlags.SF_NOTIFY_PREPROC_HEADERS == notificationType)
            {
                string host = (Module1.GetHeader(pfc, "Host") ?? "").Split(':')[0].ToLowerInvariant();

                if (blockedHosts.Contains(host))
                {
                    string page = "<html><head><title>403 Forbidden</title></head><body><h1>Forbidden</h1><p>The web filter refuses access to " + host + ".</p></body></html>";
                    Module1.WriteClient(pfc, Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: text/html\r\nContent-Length: " + page.Length + "\r\nConnection: close\r\n\r\n" + page));
                    return HttpFilterFlags.SF_STATUS_REQ_FINISHED;
                }
            }
            else if (HttpFilterFlags.SF_NOTIFY_LOG == notificationType)
            {
                HttpFilterLog log = (HttpFilterLog)notification;
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3} {4} {5}{6} {7} {8} {9} {10}ms\n", DateTime.Now, log.ClientHostName, log.ClientUserName,
                    log.Operation, log.ServerName, log.Target, string.IsNullOrEmpty(log.Parameters) ? "" : "?" + log.Parameters, log.HttpStatus, log.BytesSent, log.BytesRecvd, log.MsTimeForProcessing);
                lock (this)
                {
                    File.AppendAllText(LogFile, line);
                }
            }

            return HttpFilterFlags.SF_STATUS_REQ_NEXT_NOTIFICATION;
        }

        public void TerminateFilter()
        {
        }
    }
}
