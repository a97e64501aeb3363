namespace RenneDor
{
    public class ConnectionPool
    {
        public ProxySocket GetConnection(ConnectionSettings settings)
        {
            return settings.SecureConnection ? new SslProxySocket(settings) : new ProxySocket(settings);
        }

        public void ReleaseConnection(ProxySocket socket, bool reusable)
        {
        }
    }
}
