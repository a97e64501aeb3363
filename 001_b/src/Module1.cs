/// <summary>
/// The translator's native side: loads the filter and gives it memory and callbacks.
/// </summary>
internal static unsafe class Module1
{
    internal static int yc, yd, ye, yf, yg, yh, yi, yj, yk;

    internal static void aiu()
    {
    }

    internal static bool aiv()
    {
        return false;
    }

    internal static void aiw()
    {
    }

    internal static uint GetLastError()
    {
        return 0;
    }

    internal static void* @new(uint size)
    {
        return System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size).ToPointer();
    }

    internal static void delete(void* block)
    {
        System.Runtime.InteropServices.Marshal.FreeHGlobal(new System.IntPtr(block));
    }

    internal static void HeapDestroy(void* heap)
    {
    }
}
