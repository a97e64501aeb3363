namespace RenneDor
{

	/// <summary>
	/// Enumeration of levels for the LogInfo function.
	/// </summary>
	public enum LogLevel
	{

		/// <summary>
		/// logs the error in the error log, or a simple log.
		/// </summary>
		_Error = 1,
		Error = _Error,

		/// <summary>
		/// logs the warning in the error log, or a simple log.
		/// </summary>
		Warning = 2,

		/// <summary>
		/// logs the message only in a simple log.
		/// </summary>
		Info = 3
	}
}
