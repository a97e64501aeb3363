namespace RenneDorCommons
{
    using System;

    public static class NativeApiHelpers
    {
        public static void CloseHandle(IntPtr handle)
        {
        }
    }
}
