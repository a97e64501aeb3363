namespace LandeTroCache
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using RenneDor;

    /// <summary>
    /// The response cache: each stored response is one file (the raw response as the server sent it)
    /// under the cache folder, named by the hash of its URL; the file's write time is the time it was
    /// stored or last revalidated. The folder is the whole store, so a new start finds what an earlier
    /// one kept. Responses being received are gathered per dialog until complete.
    /// </summary>
    public class CacheSocket
    {
        private static CacheSocket instance;
        private const string ProxyVia = "1.1 LANDETROWebMonitorProxy";
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        private readonly string path;
        private readonly long maxCacheSize;
        private readonly List<string> whiteList;
        private readonly Dictionary<int, PendingResponse> pending = new Dictionary<int, PendingResponse>();

        private class PendingResponse
        {
            public string Url;
            public MemoryStream Data = new MemoryStream();
            public int HeadLength = -1;
            public long ContentLength = -1;
            public bool Chunked;
            public bool NoBody;
        }

        private CacheSocket(string path, int maxCacheSizeKb, List<string> cacheWhiteList)
        {
            this.path = path;
            this.maxCacheSize = (long)maxCacheSizeKb * 1024;
            this.whiteList = cacheWhiteList ?? new List<string>();
            Directory.CreateDirectory(path);
        }

        public static CacheSocket GetInstance()
        {
            return instance;
        }

        public static void SetConfiguration(string path, int maxCacheSizeKb, List<string> cacheWhiteList)
        {
            try
            {
                instance = new CacheSocket(path, maxCacheSizeKb, cacheWhiteList);
                Log.LogInfo(LogLevel.Info, "Cache opened in {0} with {1} stored responses, limit {2} KB, white list: {3}",
                    path, Directory.GetFiles(path, "*.http").Length, maxCacheSizeKb, string.Join(",", instance.whiteList));
            }
            catch (Exception e)
            {
                Log.LogInfo(LogLevel._Error, "ERROR: the cache could not be opened in {0}: {1}", path, e.Message);
                instance = null;
            }
        }

        public static void CloseSocket()
        {
            CacheSocket closing = instance;
            instance = null;
            if (closing != null)
            {
                lock (closing)
                {
                    closing.pending.Clear();
                }
                Log.LogInfo(LogLevel.Info, "Cache closed");
            }
        }

        public void EndProcess(int dialog)
        {
            lock (this)
            {
                pending.Remove(dialog);
            }
        }

        public RetrieveResult RetrieveResource(string url, RequestCachability options, ref ResponseTransmittor transmittor)
        {
            if (url == null || options == null)
                return RetrieveResult.RETRIEVE_NOT_FOUND;

            lock (this)
            {
                // a request that may change the resource makes the stored copy obsolete
                if (options.Method != "GET" && options.Method != "HEAD")
                    Remove(url);

                if (options.Method != "GET" || options.NoStore || options.HasAuthorization || options.ConditionalHeaders != null || !IsListed(url))
                    return RetrieveResult.RETRIEVE_NOT_FOUND;

                byte[] stored = Read(url);
                int headLength;
                HTTPResponseInfo2 head;
                if (stored == null || (head = ReadHead(stored, stored.Length, out headLength)) == null)
                    return RetrieveResult.RETRIEVE_NOT_FOUND;

                Dictionary<string, string> headers = head.headers;
                string cacheControl = RequestCachability.GetHeader(headers, "Cache-Control");
                double age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(FileName(url))).TotalSeconds;
                if (!options.NoCache && !RequestCachability.HasDirective(cacheControl, "no-cache") && age < Lifetime(headers, cacheControl, url))
                {
                    transmittor = new ResponseTransmittor(stored, headLength);
                    return RetrieveResult.RETRIEVE_MATCH;
                }

                string etag = RequestCachability.GetHeader(headers, "ETag");
                string lastModified = RequestCachability.GetHeader(headers, "Last-Modified");
                if (etag == null && lastModified == null)
                    return RetrieveResult.RETRIEVE_NOT_FOUND;

                transmittor = new ResponseTransmittor((etag != null ? "If-None-Match: " + etag + "\r\n" : "") +
                    (lastModified != null ? "If-Modified-Since: " + lastModified + "\r\n" : ""));
                return RetrieveResult.REVALIDATION;
            }
        }

        public void ProcessSocketClose(int dialog, string url, RequestCachability options, bool requestedByCache)
        {
            lock (this)
            {
                PendingResponse response;
                // a response without length nor chunks ends when the server closes
                if (pending.TryGetValue(dialog, out response) && response.HeadLength >= 0 && response.ContentLength < 0 && !response.Chunked)
                    Store(response.Url, response.Data.ToArray());
                pending.Remove(dialog);
            }
        }

        /// <summary>
        /// The server's answer to a request the cache made conditional: 304 serves the stored copy (fresh
        /// again); another answer replaces it and goes to the client as usual (transmittor null).
        /// </summary>
        public void ProcessRequestedData(int dialog, string url, byte[] data, int size, RequestCachability options, out bool databaseFull, out ResponseTransmittor transmittor, out bool done)
        {
            databaseFull = false;
            transmittor = null;
            done = true;

            lock (this)
            {
                int headLength;
                HTTPResponseInfo2 head = ReadHead(data, size, out headLength);
                int status = head != null ? head.statusCode : 0;
                byte[] stored = status == 304 ? Read(url) : null;
                if (stored != null)
                {
                    File.SetLastWriteTimeUtc(FileName(url), DateTime.UtcNow);
                    ReadHead(stored, stored.Length, out headLength);
                    transmittor = new ResponseTransmittor(stored, headLength);
                    Log.LogInfo(LogLevel.Info, "Cache: {0} not modified, served from the cache", url);
                    return;
                }

                Remove(url);
                if (status != 0 && options != null && options.IsResponseCachable(status, head.headers) && IsListed(url))
                    databaseFull = !Gather(dialog, url, data, size);
                else
                    databaseFull = status == 304;
            }
        }

        /// <summary>
        /// A cacheable response passing to the client (first the head with the start of the payload,
        /// then the rest as received): it is kept once complete. Returns null: the dialog sends it as usual.
        /// </summary>
        public ResponseTransmittor ProcessCacheData(int dialog, string url, RequestCachability options, byte[] data, int size)
        {
            if (options == null || options.Method != "GET" || !IsListed(url))
                return null;

            lock (this)
            {
                PendingResponse response;
                if (pending.TryGetValue(dialog, out response) && response.Url == url)
                    Append(dialog, response, data, size);
                else
                    Gather(dialog, url, data, size);
            }
            return null;
        }

        /// <summary>Starts gathering a response; false when it can't be kept.</summary>
        private bool Gather(int dialog, string url, byte[] data, int size)
        {
            PendingResponse response = new PendingResponse { Url = url };
            HTTPResponseInfo2 head = ReadHead(data, size, out response.HeadLength);
            if (head == null)
                return false;

            response.ContentLength = head.contentLength;
            response.Chunked = head.isMessageChunked;
            response.NoBody = head.statusCode == 204 || head.statusCode == 304 || head.statusCode < 200;
            pending[dialog] = response;
            return Append(dialog, response, data, size);
        }

        private bool Append(int dialog, PendingResponse response, byte[] data, int size)
        {
            response.Data.Write(data, 0, size);
            long bodyLength = response.Data.Length - response.HeadLength;
            bool complete = response.NoBody || (response.ContentLength >= 0 && bodyLength >= response.ContentLength);
            if (response.Chunked && bodyLength >= 5)
            {
                byte[] all = response.Data.GetBuffer();
                complete = Encoding.ASCII.GetString(all, (int)response.Data.Length - 5, 5) == "0\r\n\r\n";
            }

            if (response.Data.Length > maxCacheSize)
            {
                pending.Remove(dialog);
                Log.LogInfo(LogLevel.Info, "Cache: databaseFull, {0} is over the cache size and is not kept", response.Url);
                return false;
            }

            if (complete)
            {
                pending.Remove(dialog);
                byte[] whole = response.Data.ToArray();
                if (!response.Chunked && !response.NoBody && response.ContentLength >= 0)
                    Array.Resize(ref whole, (int)(response.HeadLength + response.ContentLength));
                return Store(response.Url, whole);
            }
            return true;
        }

        /// <summary>Writes a response, removing the oldest entries first to stay within the size limit.</summary>
        private bool Store(string url, byte[] response)
        {
            try
            {
                Remove(url);
                if (response.Length > maxCacheSize)
                    return false;

                // the head passed on to the client carries the proxy's Via, which it adds again when serving the copy;
                // a body that ended with the connection gets its length, as the copy is served on a kept connection
                int headLength;
                Dictionary<string, string> headers = ReadHead(response, response.Length, out headLength).headers;
                string head = Latin1.GetString(response, 0, headLength);
                string newHead = head.Replace("Via: " + ProxyVia + "\r\n", "").Replace(", " + ProxyVia + "\r\n", "\r\n");
                if (!headers.ContainsKey("Content-Length") && !headers.ContainsKey("Transfer-Encoding"))
                    newHead = newHead.Substring(0, newHead.Length - 2) + "Content-Length: " + (response.Length - headLength) + "\r\n\r\n";
                if (newHead != head)
                    response = Latin1.GetBytes(newHead).Concat(response.Skip(headLength)).ToArray();

                FileInfo[] files = new DirectoryInfo(path).GetFiles("*.http").OrderBy(f => f.LastWriteTimeUtc).ToArray();
                long total = files.Sum(f => f.Length);
                for (int i = 0; i < files.Length && total + response.Length > maxCacheSize; i++)
                {
                    total -= files[i].Length;
                    files[i].Delete();
                }

                File.WriteAllBytes(FileName(url), response);
                Log.LogInfo(LogLevel.Info, "Cache: stored {0} ({1} bytes)", url, response.Length);
                return true;
            }
            catch (Exception e)
            {
                Log.LogInfo(LogLevel._Error, "ERROR: the cache could not store {0}: {1}", url, e.Message);
                return false;
            }
        }

        private byte[] Read(string url)
        {
            try
            {
                return File.Exists(FileName(url)) ? File.ReadAllBytes(FileName(url)) : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private void Remove(string url)
        {
            try
            {
                File.Delete(FileName(url));
            }
            catch (IOException)
            {
            }
        }

        private string FileName(string url)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return Path.Combine(path, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "") + ".http");
            }
        }

        /// <summary>True when the white list is empty or names the URL's host (or a domain above it).</summary>
        private bool IsListed(string url)
        {
            if (whiteList.Count == 0)
                return true;

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return false;

            return whiteList.Any(host => !string.IsNullOrEmpty(host) &&
                (string.Equals(uri.Host, host.Trim(), StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(uri.Authority, host.Trim(), StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.EndsWith("." + host.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Seconds a stored response stays fresh: s-maxage, max-age, or Expires less Date; 0 otherwise.</summary>
        private double Lifetime(Dictionary<string, string> headers, string cacheControl, string url)
        {
            long seconds;
            string maxAge = RequestCachability.GetDirective(cacheControl, "s-maxage") ?? RequestCachability.GetDirective(cacheControl, "max-age");
            if (maxAge != null)
                return long.TryParse(maxAge, out seconds) ? seconds : 0;

            DateTime expires, date;
            if (DateTime.TryParse(RequestCachability.GetHeader(headers, "Expires"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
            {
                if (!DateTime.TryParse(RequestCachability.GetHeader(headers, "Date"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                    date = File.GetLastWriteTimeUtc(FileName(url));
                return (expires - date).TotalSeconds;
            }
            return 0;
        }

        /// <summary>A response's head as HTTPParser2 reads it, and its length; null while the head is incomplete.</summary>
        private static HTTPResponseInfo2 ReadHead(byte[] data, int size, out int headLength)
        {
            HTTPResponseInfo2 head = HTTPParser2.ParseResponse(data, size, false, null);
            if (head == null || !head.isMessageBodyFound)
            {
                headLength = -1;
                return null;
            }
            headLength = size - (head.messageBody != null ? head.messageBody.Length : 0);
            return head;
        }
    }
}
