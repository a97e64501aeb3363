/*
 * Callback given the HTTPDialog sender and a host string with port.
 */
namespace RenneDor
{
	public delegate void OnOpeningConnectionHandler(HTTPDialog sender, string hostWithPort);
}
