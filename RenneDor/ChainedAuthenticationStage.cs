namespace RenneDor
{
	
	/// <summary>
	/// Enumeration of ChainedAuthenticationStages.
	/// </summary>
	public enum ChainedAuthenticationStage
	{
		/// <summary>
		/// Trying default credentials.
		/// </summary>
		tryingDefaultCredentials = 0,

		/// <summary>
		/// Trying chained credentials.
		/// </summary>
		tryingChainedCredentials = 1,

		/// <summary>
		/// Not authenticated.
		/// </summary>
		notAuthenticated = 2,

		/// <summary>
		/// Authenticated.
		/// </summary>
		Authenticated = 3,
	}
}
