namespace RenneDor
{
    public class NegotiateAuthenticator
    {
        public int hToken;

        public static void InitializeAuthenticator()
        {
        }

        public int ProcessAuthInfo(byte[] token, out string toClientBase64, out string user, out string domain)
        {
            toClientBase64 = null;
            user = null;
            domain = null;
            return unchecked((int)0x8009030C);
        }

        public void UnInit()
        {
        }
    }
}
