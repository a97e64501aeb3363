using System.Runtime.InteropServices;

namespace std
{
	/// <summary>
	/// A fixed 24-byte native layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct NativeBuffer
	{
		/// <summary>
		/// The ints at offsets 16 and 20 are zeroed before any Module1 call reads the target.
		/// </summary>
		public static unsafe void InitializeFrom(NativeBuffer* target, NativeBuffer* source)
		{
			*(int*)((byte*)target + 16) = 0;
			*(int*)((byte*)target + 20) = 0;
			Module1.ade(target, false, 0u);
			Module1.acy(target, source, 0u, uint.MaxValue);
		}

		public static unsafe void Destroy(NativeBuffer* buffer)
		{
			Module1.ade(buffer, true, 0u);
		}
	}
}
