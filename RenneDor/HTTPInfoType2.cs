namespace RenneDor
{

	/// <summary>
	/// Enum to define HTTP Info class types
	/// </summary>
	public enum HTTPInfoType2
	{
		/// <summary>
		/// Explicit values keep stored or cast numbers stable if members are reordered.
		/// </summary>
		Request = 0,
		Response = 1
	}
}
