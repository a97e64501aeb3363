namespace RenneDor
{
    public class ErrorMessageWindow
    {
        public void InitializeWatcher(string userPagesPath)
        {
        }

        public string GetContent(string userPagesPath)
        {
            return "";
        }
    }
}
