using System;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
	#region OpenMPWithMultipleAppdomainsException
	/// <summary>
	/// Serializable, with a serialization constructor, so it can cross application domain
	/// boundaries. Only the default message is available.
	/// </summary>
	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : Exception
	{
		#region Constructors
		/// <summary>Initializes a new instance of the OpenMPWithMultipleAppdomainsException class with serialized data.</summary>
		/// <param name="info">The object that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The object that contains contextual information about the source or destination.</param>
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}

		/// <summary>Initializes a new instance of the OpenMPWithMultipleAppdomainsException class.</summary>
		public OpenMPWithMultipleAppdomainsException()
			: base() {}
		#endregion
	}
	#endregion
}
