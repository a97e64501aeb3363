namespace RenneDor
{
    using System.Net.Sockets;

    public class HTTPClientSessionFactory
    {
        protected HTTPDialogFactory dialogFactory;

        public HTTPClientSessionFactory(HTTPDialogFactory dialogFactory)
        {
            this.dialogFactory = dialogFactory;
        }

        public HTTPClientSession CreateSession(Socket socket, bool isTransparentMode)
        {
            return new HTTPClientSession(socket, isTransparentMode, dialogFactory);
        }
    }
}
