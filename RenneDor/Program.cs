namespace RenneDor
{
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Starts the proxy from the current folder (Data/, WebUI/UserPages/) and runs it until Ctrl+C.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// args[0] optionally names the log folder, resolved against the current folder; the
        /// default is Logs.
        /// </summary>
        public static void Main(string[] args)
        {
            string logFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "Logs");
            Directory.CreateDirectory(logFolder);
            Log.InitializeLoggingPath(logFolder);

            var stopped = new ManualResetEvent(false);
            // Cancelling the Ctrl+C event keeps the process alive, so monitor.Stop and the log
            // shutdown run before Main returns.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };

            var errorMessageWindow = new ErrorMessageWindow();
            var monitor = new ProxyMonitor(new HTTPClientSessionFactory(new HTTPDialogFactory(new ConnectionPool(), errorMessageWindow)), errorMessageWindow);
            stopped.WaitOne();
            monitor.Stop();
            Log.UnInitializeLogging();
        }
    }
}
