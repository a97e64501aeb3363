namespace RenneDor
{
	
	/// <summary>
	/// Enumeration of EndPointTypes.
	/// </summary>
	public enum EndPointType
	{

		/// <summary>
		/// Client endpoint.
		/// </summary>
		Client = 0,

		/// <summary>
		/// Server endpoint.
		/// </summary>
		Server = 1,
	}
}
