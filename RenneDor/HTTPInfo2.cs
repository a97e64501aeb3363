namespace RenneDor
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// What requests and responses share once HTTPParser2 has read them.
    /// </summary>
    public abstract class HTTPInfo2
    {
        // byte for byte: header bytes pass through as they came
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public HTTPInfoType2 infoType;
        public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string serverName;
        public int serverPort;
        public byte[] messageBody;
        public long bytesOfPayloadDataProcessedSoFar;
        public ChunkParseState parseState;
        public int chunkedBytesMissing;
        public string lastChunkLineRead;
        public bool keepAlive;
        public long contentLength;
        public bool isMessageBodyFound;
        public bool isMessageChunked;

        // the header lines as received ("Name: value"), in order and with repeats; "URL" is never one of them
        internal List<string> headerLines = new List<string>();

        // the request line or the status line
        protected abstract string FirstLine();

        /// <summary>
        /// The first line, the header lines and the message body as they go on the wire.
        /// </summary>
        public byte[] RecomposeRequest()
        {
            var text = new StringBuilder(FirstLine()).Append("\r\n");
            foreach (string line in headerLines)
            {
                text.Append(line).Append("\r\n");
            }
            text.Append("\r\n");

            var message = new MemoryStream();
            byte[] head = Latin1.GetBytes(text.ToString());
            message.Write(head, 0, head.Length);
            if (messageBody != null)
            {
                message.Write(messageBody, 0, messageBody.Length);
            }
            return message.ToArray();
        }

        /// <summary>
        /// Replaces every header named oldName by one header newName: value at the place of the first;
        /// a null newName or value only removes them.
        /// </summary>
        public void ChangeOrRemoveHeader(string oldName, string newName, string value)
        {
            int position = -1;
            for (int i = headerLines.Count - 1; i >= 0; i--)
            {
                if (string.Equals(HeaderName(headerLines[i]), oldName, StringComparison.OrdinalIgnoreCase))
                {
                    headerLines.RemoveAt(i);
                    position = i;
                }
            }
            headers.Remove(oldName);

            if (newName != null && value != null)
            {
                headers[newName] = value;
                if (!newName.Equals("URL", StringComparison.OrdinalIgnoreCase))
                {
                    headerLines.Insert(position < 0 ? headerLines.Count : position, newName + ": " + value);
                }
            }
        }

        private static string HeaderName(string line)
        {
            int colon = line.IndexOf(':');
            return colon < 0 ? line.Trim() : line.Substring(0, colon).Trim();
        }
    }
}
