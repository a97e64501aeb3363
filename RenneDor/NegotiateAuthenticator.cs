namespace RenneDor
{
    using RenneDorCommons;
    using Stubs;
    using System;

    /// <summary>
    /// The server side of one client's Integrated Windows (NTLM) authentication through the
    /// operating system's security package; keeps the token of the authenticated user until UnInit.
    /// </summary>
    public class NegotiateAuthenticator
    {
        public int hToken;

        private NtlmServerContext context;

        public static void InitializeAuthenticator()
        {
            Log.LogInfo(LogLevel.Info, "Integrated authentication checks the users of {0}", WindowsLogon.UsersFile);
        }

        /// <summary>
        /// Passes a token from the client to the security context: 0 when the client is authenticated
        /// (user, domain and hToken set), SEC_E_LOGON_DENIED or SEC_E_INVALID_TOKEN when refused, another
        /// value with toClientBase64 holding the token to send back to the client.
        /// </summary>
        public int ProcessAuthInfo(byte[] token, out string toClientBase64, out string user, out string domain)
        {
            if (context == null)
                context = new NtlmServerContext();

            byte[] output;
            IntPtr userToken;
            int result = context.AcceptSecurityContext(token, out output, out user, out domain, out userToken);
            toClientBase64 = output != null ? Convert.ToBase64String(output) : null;

            if (result == NtlmServerContext.SEC_E_OK)
                hToken = userToken.ToInt32();
            if (result != NtlmServerContext.SEC_I_CONTINUE_NEEDED)
                context = null;

            return result;
        }

        public void UnInit()
        {
            context = null;
            if (hToken != 0)
            {
                NativeApiHelpers.CloseHandle(new IntPtr(hToken));
                hToken = 0;
            }
        }
    }
}
