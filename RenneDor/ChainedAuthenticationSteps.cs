namespace RenneDor
{

	/// <summary>
	/// Enumeration of ChainedAuthenticationSteps.
	/// </summary>
	public enum ChainedAuthenticationSteps
	{
		/// <summary>
		/// Preparing initial token.
		/// </summary>
		preparingInitialToken = 0,

		/// <summary>
		/// Preparing token from response.
		/// </summary>
		preparingTokenFromResponse = 1,

		/// <summary>
		/// Finalized process.
		/// </summary>
		finalizedProcess = 2
	}
}
