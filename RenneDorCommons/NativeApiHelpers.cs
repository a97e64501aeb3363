namespace RenneDorCommons
{
    using System;

    public static class NativeApiHelpers
    {
        /// <summary>Closes a handle, such as a user's token, given out by the operating system.</summary>
        public static void CloseHandle(IntPtr handle)
        {
            Stubs.WindowsLogon.CloseHandle(handle);
        }
    }
}
