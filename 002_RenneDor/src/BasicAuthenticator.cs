namespace RenneDor
{
    public class BasicAuthenticator
    {
        public int hToken;

        public int ProcessAuthInfo(string domain, string user, string password, out int lastError)
        {
            lastError = 1326;
            return 0;
        }

        public void UnInit()
        {
        }
    }
}
