namespace RenneDor
{
    using System.Collections.Generic;

    /// <summary>
    /// What requests and responses share once HTTPParser2 has read them.
    /// </summary>
    public abstract class HTTPInfo2
    {
        public HTTPInfoType2 infoType;
        public Dictionary<string, string> headers = new Dictionary<string, string>();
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

        public byte[] RecomposeRequest()
        {
            return null;
        }

        public void ChangeOrRemoveHeader(string oldName, string newName, string value)
        {
        }
    }
}
