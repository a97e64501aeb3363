namespace RenneDor
{
    using System;
    using System.IO;

    /// <summary>
    /// The error page template (WebUI/UserPages/ErrorPage.html) with the %...% fields that
    /// HTTPDialog fills; read again once a watcher sees the file change.
    /// </summary>
    public class ErrorMessageWindow
    {
        public const string TemplateFileName = "ErrorPage.html";

        private readonly object contentLock = new object();
        private string content;
        private FileSystemWatcher watcher;

        public void InitializeWatcher(string userPagesPath)
        {
            lock (contentLock)
            {
                content = null;
                if (watcher != null)
                {
                    watcher.Dispose();
                    watcher = null;
                }
                if (!Directory.Exists(userPagesPath))
                {
                    Log.LogInfo(LogLevel.Warning, "WARNING: the user pages folder {0} does not exist", userPagesPath);
                    return;
                }
                watcher = new FileSystemWatcher(userPagesPath, TemplateFileName);
                watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName | NotifyFilters.CreationTime;
                FileSystemEventHandler forget = (sender, e) => { lock (contentLock) { content = null; } };
                watcher.Changed += forget;
                watcher.Created += forget;
                watcher.Deleted += forget;
                watcher.Renamed += (sender, e) => forget(sender, e);
                watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// The template's text, or "" when it cannot be read.
        /// </summary>
        public string GetContent(string userPagesPath)
        {
            lock (contentLock)
            {
                if (content == null)
                {
                    try
                    {
                        content = File.ReadAllText(Path.Combine(userPagesPath, TemplateFileName));
                    }
                    catch (Exception e)
                    {
                        Log.LogInfo(LogLevel._Error, "ERROR: the error page template cannot be read: {0}", e.Message);
                        return "";
                    }
                }
                return content;
            }
        }
    }
}
