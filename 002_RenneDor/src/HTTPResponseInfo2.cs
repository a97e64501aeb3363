namespace RenneDor
{
    public class HTTPResponseInfo2 : HTTPInfo2
    {
        public int statusCode;
        public bool isCachable;

        public HTTPResponseInfo2()
        {
            infoType = HTTPInfoType2.Response;
        }
    }
}
