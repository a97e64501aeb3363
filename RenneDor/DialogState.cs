namespace RenneDor
{

	/// <summary>
	/// Enumeration of the states that can be recognized by an HTTPDialog class
	/// </summary>
	public enum DialogState
	{

		/// <summary>
		/// Dialog is just starting
		/// </summary>
		Inactive = 0,

		/// <summary>
		/// more data must arrive to continue assembling headers
		/// </summary>
		WaitForMoreHeaders = 1,

		/// <summary>
		/// More data must arrive to continue assembling payload
		/// </summary>
		WaitForMorePayload = 2,

		/// <summary>
		/// The dialog has completed
		/// </summary>
		Complete = 3,

		/// <summary>
		/// All of the HTTP headers have been found for this dialog. Dialog object still needs some more data to compile the entire HTTP Dialog.
		/// </summary>
		HeadersComplete = 4
	}
}
