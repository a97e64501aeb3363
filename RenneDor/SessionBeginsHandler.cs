/*
 * Callback given a socket and whether transparent mode is on.
 */
namespace RenneDor
{
    using System.Net.Sockets;

    public delegate void SessionBeginsHandler(Socket socket, bool isTransparentMode);
}
