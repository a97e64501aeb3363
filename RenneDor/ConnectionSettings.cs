namespace RenneDor
{
    using System.Security.Authentication;

    /// <summary>
    /// What ConnectionPool needs to open a connection to a server.
    /// </summary>
    public class ConnectionSettings
    {
        public string HostName;
        public int Port;
        public string OwnerID;
        public DataReceivedHandler DataReceived;
        public DataSentHandler DataSent;
        public bool StartListening;
        public bool SecureConnection;
        public SslProtocols SslProtocol;
    }
}
