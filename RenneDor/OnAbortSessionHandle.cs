/*
 * Callback signature taking the ID string of a dialog to abort.
 */
namespace RenneDor
{
	using System.Net.Sockets;

	public delegate void OnAbortSessionHandle(string dialogID);
}
