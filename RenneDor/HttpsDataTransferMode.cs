namespace RenneDor
{
	/// <summary>
	/// Enumeration of the two modes of operation that we can have:
	/// </summary>
	/// 
	public enum HttpsDataTransferMode
	{
		/// <summary>
		/// In Tunnel mode, the data from the client endpoint is buffered and sent all at once onto the
		/// serverside endpoint. This can cause delays between the last client http request to the first
		/// response from the webserver to reach the client.  In very active tunnels, this transfer eventually
		/// completes with no delays, but in applications where there is low number of activity, we can see 
		/// a lag that shouldnt be.
		/// </summary>
		Tunnel = 0,

		/// <summary>
		/// In Bridge mode, the MonitorTunnel class watches for client data to arrive and passes
		/// it along immediately to the webserver on the other end.  This mode limits the amount
		/// of 'going-through-screens' that MonitorTunnel has to do, but there is no maximum transfer
		/// size it will enforce.
		/// </summary>
		Bridge = 1,
	}
}
