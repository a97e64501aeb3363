namespace Pelvedor.WebMonitoring.Logger
{
    using RenneDor;

    /// <summary>
    /// The translator's log, written through the proxy's Log.
    /// </summary>
    public static class LANDETROLog
    {
        public static void LogInfo(string sourceFile, string function, int sessionId, string format, params object[] args)
        {
            Log.LogInfoID(LogLevel.Info, sessionId.ToString(), function + ": " + format, args);
        }

        public static void LogError(string sourceFile, string function, int sessionId, string format, params object[] args)
        {
            Log.LogInfoID(LogLevel._Error, sessionId.ToString(), function + ": " + format, args);
        }
    }
}
