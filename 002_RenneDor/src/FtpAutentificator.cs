namespace RenneDor
{
    public static class FtpAutentificator
    {
        public static bool AuthenticateBasic(HTTPRequestInfo2 request, FTPDialog ftpDialog, string dialogID, out string response, out bool close)
        {
            response = null;
            close = true;
            return false;
        }
    }
}
