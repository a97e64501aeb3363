namespace RenneDor
{
    using RenneDorCommons;
    using Stubs;
    using System;

    /// <summary>
    /// Checks a user name, domain and password with the operating system's logon and keeps the
    /// token of the logged-on user until UnInit.
    /// </summary>
    public class BasicAuthenticator
    {
        public int hToken;

        /// <summary>
        /// Logs the user on: 1 when the logon succeeds (hToken then holds the user's token),
        /// 0 otherwise with the system error in lastError.
        /// </summary>
        public int ProcessAuthInfo(string domain, string user, string password, out int lastError)
        {
            UnInit();

            IntPtr token;
            if (!WindowsLogon.LogonUser(user, domain, password, out token, out lastError))
                return 0;

            hToken = token.ToInt32();
            return 1;
        }

        public void UnInit()
        {
            if (hToken != 0)
            {
                NativeApiHelpers.CloseHandle(new IntPtr(hToken));
                hToken = 0;
            }
        }
    }
}
