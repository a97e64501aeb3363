namespace RenneDor
{
    public class FTPDialog
    {
        public event OnSendingFTPResponseHandle SendFTPDataToClient;

        protected string dialogID;

        public FTPDialog(string dialogID)
        {
            this.dialogID = dialogID;
        }

        public void ProcessFTPCredentials(HTTPRequestInfo2 request)
        {
        }

        public bool OpenFtpConnection(string url, ref string error)
        {
            return false;
        }

        public void GetFtpFileList(string path, out int resultCode)
        {
            resultCode = 1;
        }

        public void StopDialog()
        {
        }
    }
}
