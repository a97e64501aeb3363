namespace RenneDor
{
    using System;

    public class AuthenticatedUsersCache
    {
        public AuthenticatedUsersCache(TimeSpan inactivity)
        {
        }

        public bool IsAuthenticated(string ip)
        {
            return false;
        }

        public bool GetAuthenticatedClient(string ip, out string user, out string domain, out IntPtr token)
        {
            user = null;
            domain = null;
            token = IntPtr.Zero;
            return false;
        }

        public void AddAuthenticatedClient(string ip, string user, string domain, IntPtr token)
        {
        }

        public void Terminate()
        {
        }
    }
}
