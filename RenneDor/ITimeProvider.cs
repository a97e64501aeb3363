namespace RenneDor
{
	using System;

	/// <summary>
	/// Provides current time estimate that can be fooled in tests.
	/// </summary>
	public interface ITimeProvider
	{
		/// <summary>
		/// Returns current time estimate.
		/// </summary>
		/// <returns>Current time estimate.</returns>
		DateTime GetCurrentTime();
	}
}
