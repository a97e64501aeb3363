namespace RenneDor
{
    /// <summary>
    /// Response side of an HTTP message; FirstLine returns the status line as received.
    /// </summary>
    public class HTTPResponseInfo2 : HTTPInfo2
    {
        public int statusCode;
        public bool isCachable;

        // the status line as received
        internal string statusLine;

        public HTTPResponseInfo2()
        {
            infoType = HTTPInfoType2.Response;
        }

        protected override string FirstLine()
        {
            return statusLine;
        }
    }
}
