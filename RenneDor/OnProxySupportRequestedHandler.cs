/*
 * Callback given a host with port and the server's ProxySocket.
 */
namespace RenneDor
{
    public delegate void OnProxySupportRequestedHandler(string hostWithPort, ProxySocket serverSocket);
}
