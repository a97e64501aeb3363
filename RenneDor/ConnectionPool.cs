namespace RenneDor
{
    using System.Collections.Generic;
    using System.Net.Sockets;

    /// <summary>
    /// Opens the connections to servers and keeps one reusable connection per server (host:port,
    /// plain and secure apart) for the next dialog that asks for it.
    /// </summary>
    public class ConnectionPool
    {
        // owner of the connections that wait here; data a waiting connection receives goes nowhere
        private const string PoolOwner = "ConnectionPool";

        private readonly Dictionary<string, ProxySocket> idle = new Dictionary<string, ProxySocket>();

        public ProxySocket GetConnection(ConnectionSettings settings)
        {
            string key = Key(settings.HostName, settings.Port, settings.SecureConnection);
            ProxySocket socket;
            lock (idle)
            {
                if (idle.TryGetValue(key, out socket))
                {
                    idle.Remove(key);
                }
            }

            if (socket != null)
            {
                if (IsStillConnected(socket))
                {
                    // the handler for sent data cannot be re-pointed (ProxySocket sets it only when made);
                    // the dialogs pass none
                    socket.ResetOwner(settings.OwnerID, settings.DataReceived);
                    if (settings.StartListening)
                    {
                        socket.ListenForData();
                    }
                    Log.LogInfoID(LogLevel.Info, settings.OwnerID, "Reusing the connection to {0} from the pool", key);
                    return socket;
                }
                socket.Close(false);
            }

            return settings.SecureConnection ? new SslProxySocket(settings) : new ProxySocket(settings);
        }

        /// <summary>
        /// Keeps a reusable connection that is still open (replacing one kept before for the same
        /// server); closes any other.
        /// </summary>
        public void ReleaseConnection(ProxySocket socket, bool reusable)
        {
            if (socket == null)
            {
                return;
            }

            if (reusable && socket.IsConnectionPersistent && IsStillConnected(socket))
            {
                socket.ResetOwner(PoolOwner, null);
                string key = Key(socket.RemoteServerAddress, socket.remotePort, socket is SslProxySocket);
                ProxySocket previous;
                lock (idle)
                {
                    idle.TryGetValue(key, out previous);
                    idle[key] = socket;
                }
                if (previous != null && previous != socket)
                {
                    previous.Close(false);
                }
                return;
            }

            socket.Close(false);
        }

        private static string Key(string host, int port, bool secure)
        {
            return (secure ? "https://" : "http://") + (host ?? "").ToLowerInvariant() + ":" + port;
        }

        // open and, when no read is pending on it, not closed by the server meanwhile
        private static bool IsStillConnected(ProxySocket socket)
        {
            try
            {
                return socket.IsSocketActive && socket.tcpClient != null && socket.tcpClient.Connected &&
                    (socket.IsListening || !(socket.connectionSocket.Poll(0, SelectMode.SelectRead) && socket.connectionSocket.Available == 0));
            }
            catch (SocketException)
            {
                return false;
            }
            catch (System.ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
