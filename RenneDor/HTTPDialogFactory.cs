namespace RenneDor
{
    public class HTTPDialogFactory
    {
        protected ConnectionPool connectionPool;
        protected ErrorMessageWindow errorMessageWindow;

        public HTTPDialogFactory(ConnectionPool connectionPool, ErrorMessageWindow errorMessageWindow)
        {
            this.connectionPool = connectionPool;
            this.errorMessageWindow = errorMessageWindow;
        }

        public HTTPChainedDialog CreateChainedWebSession(OnEndingDialog onEndingDialog, string sessionID, int dialogID, ProxyAuthentication authenticator, ProxySocket clientSocket, bool isTransparentMode)
        {
            return new HTTPChainedDialog(onEndingDialog, sessionID, dialogID, authenticator, clientSocket, connectionPool, errorMessageWindow, isTransparentMode);
        }

        public HTTPDialog CreateWebSession(ProxySocket clientSocket, HTTPChainedDialog chainedDialog, string sessionID, int dialogID, ProxyAuthentication authenticator, bool isTransparentMode)
        {
            return new HTTPDialog(clientSocket, chainedDialog, sessionID, dialogID, authenticator, connectionPool, errorMessageWindow, isTransparentMode);
        }
    }
}
