namespace RenneDor
{
    public class ChainedAuthenticator
    {
        protected string dialogID;
        protected ProxyAuthentication authenticator;

        public ChainedAuthenticator(string dialogID, ProxyAuthentication authenticator)
        {
            this.dialogID = dialogID;
            this.authenticator = authenticator;
        }

        public bool PrepareRequestFromResponse(HTTPRequestInfo2 request, HTTPResponseInfo2 response, out string responseToClient)
        {
            responseToClient = null;
            return false;
        }

        public void Reset()
        {
        }

        public void Close()
        {
        }
    }
}
