using System;
using System.Collections.Generic;
using System.Linq;
using Pelvedor.WebMonitoring.Logger;

public partial class WebFilterInterface : IDisposable
{
    private const string SourceFile = "c:\\builds\\16\\webmonitor\\release 2015\\sources\\release 2015\\src\\isapitranslator\\webfilterinterface.cpp";

    /// <summary>
    /// Filter callback values. ConvertResult maps each one to one of the small result codes below.
    /// </summary>
    private const int NotificationFinished = 0x08000000;
    private const int NotificationHandledRequest = 0x08000003;
    private const int NotificationError = 0x08000004;

    private const int CallbackResultContinue = 0;
    private const int CallbackResultNotificationFinished = 1;
    private const int CallbackResultError = 2;
    private const int CallbackResultFinished = 3;

    public WebFilterInterface(bool loadFilter)
    {
        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::WebFilterInterface", -1, "Initializing web filter interface");

        // Created only when absent, so a second interface reuses the existing map and its
        // sessions.
        if (null == m_sessions)
        {
            m_sessions = new Dictionary<int, WebSession>();
        }
        System.Threading.Interlocked.Increment(ref m_interfaceCount);

        if (loadFilter)
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::WebFilterInterface", -1, "Loading filter...");
            // Every public entry point below checks Module1.aiv() first, and does nothing or
            // returns 0 or null when it is false.
            Module1.aiu();
        }
        else
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::WebFilterInterface", -1, "The filter is disabled");
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::WebFilterInterface", -1, "Web filter initialization sequence completed");
    }
    private static Dictionary<int, WebSession> m_sessions = null;
    private static string m_lockVar = "Lock var";
    // The interfaces sharing m_sessions and the filter: the last one to go frees them.
    private static int m_interfaceCount = 0;
    private bool m_freed = false;

    //do our class cleanup to prevent memory leaks
    void FreeFunctions()
    {
        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::!WebFilterInterface", -1, "Destroying web filter interface");

        m_freed = true;
        if (0 == System.Threading.Interlocked.Decrement(ref m_interfaceCount))
        {
            // Must run before the map is cleared, because it walks m_sessions and disposes each
            // session.
            DiscardAllSessions();

            m_sessions = null;

            if (Module1.aiv())
            {
                Module1.aiw();
            }
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::!WebFilterInterface", -1, "Filter interface destroyed");
    }

    void detaching()
    {
        // Cleanup runs once an interface, so a repeated Dispose(true) does nothing.
        if (!m_freed)
        {
            FreeFunctions();
        }
    }

    protected virtual void Dispose(bool detach)
    {
        if (detach)
        {
            detaching();
        }
        else
        {
            FreeFunctions();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void SetWriteToClient(int sessionId, WriteToClientPf pfWriteToClient)
    {

        if (Module1.aiv())
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::SetWriteToClient", sessionId, "Begin SetWriteToClient");

            // Failures are only logged. The caller gets no error back.
            try
            {
                GetOrAddSession(sessionId).SetWriteToClientPf(pfWriteToClient);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError(SourceFile, "WebFilterInterface::SetWriteToClient", sessionId, ex.Message);
            }

            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::SetWriteToClient", sessionId, "End SetWriteToClient");

        }
    }


    public void SetServerVars(int sessionId, Dictionary<string, string> serverVars)
    {
        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::SetServerVars", sessionId, "Begin SetServerVars");

        if (Module1.aiv())
        {
            try
            {
                GetOrAddSession(sessionId).SetServerVars(serverVars);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError(SourceFile, "WebFilterInterface::SetServerVars", sessionId, ex.Message);
            }

            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::SetServerVars", sessionId, "End SetServerVars");
        }

    }

    public int GetLastErrorCode(int sessionId)
    {
        if (!Module1.aiv())
        {
            return 0;
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::GetLastErrorCode", -1, "Get last error code invoked");

        WebSession ses = GetSession(sessionId);

        // An unknown session reports 500. A disabled filter reports 0.
        if (null == ses)
        {
            return 500;
        }

        return ses.GetLastError();
    }

    public Dictionary<string, string> GetServerVars(int sessionId)
    {
        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::GetServerVars", -1, "Get server vars invoked");

        if (!Module1.aiv())
        {
            return null;
        }

        WebSession ses = GetSession(sessionId);

        if (null == ses)
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::GetServerVars", sessionId, "Session not found");
            return null;
        }

        return ses.GetServerVars();
    }

    public Dictionary<string, string> GetHeaders(int sessionId)
    {
        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::GetHeaders", -1, "Get headers invoked");

        if (!Module1.aiv())
        {
            return null;
        }

        WebSession ses = GetSession(sessionId);

        if (null == ses)
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::GetHeaders", sessionId, "Session not found");
            return null;
        }

        return ses.GetHeaders();
    }

    internal static WebSession GetOrAddSession(int sessionId)
    {
        // The lookup and the add take the lock separately. AddSession checks again under the lock,
        // so one id never gets two sessions.
        WebSession ses = GetSession(sessionId);

        if (null == ses)
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::GetOrAddSession", sessionId, "Session not found, adding");
            ses = AddSession(sessionId);
        }
        return ses;
    }

    internal static WebSession GetSession(int sessionId)
    {
        lock (m_lockVar)
        {
            if (!m_sessions.ContainsKey(sessionId))
            {
                return null;
            }

            return m_sessions[sessionId];
        }


    }

    internal static WebSession AddSession(int sessionId)
    {
        WebSession session;

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::AddSession", sessionId, "Creating session");

        lock (m_lockVar)
        {
            if (!m_sessions.ContainsKey(sessionId))
            {
                m_sessions.Add(sessionId, new WebSession(sessionId));
            }
            // GetSession takes the same lock again. Monitor locks are reentrant, so this does not
            // deadlock.
            session = GetSession(sessionId);
        }

        return session;
    }

    internal static void DiscardSession(int sessionId)
    {
        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::DiscardSession", sessionId, "Destroying session");

        lock (m_lockVar)
        {
            if (m_sessions.ContainsKey(sessionId))
            {
                DiscardSessionNoLock(sessionId);
            }
            else
            {
                LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::DiscardSession", sessionId, "Session id not found in discard session");
            }
        }
    }

    /// <summary>
    /// The caller must hold m_lockVar and the id must exist, otherwise the indexer throws
    /// KeyNotFoundException. The request ends before disposal, and the entry is removed only after
    /// it.
    /// </summary>
    internal static void DiscardSessionNoLock(int sessionId)
    {
        m_sessions[sessionId].EndRequest();
        using (IDisposable disposable = m_sessions[sessionId])
        {
            //disposes the session
        }

        m_sessions.Remove(sessionId);

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::DiscardSessionNoLock", sessionId, "Session destroyed");
    }

    internal static void DiscardAllSessions()
    {
        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::DiscardAllSessions", -1, "Destroying all sessions");

        lock (m_lockVar)
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::DiscardAllSessions", -1, "Session count: {0}", m_sessions.Count);

            //dictionary instances cannot be modified while iterating, use a list
            List<int> toDiscard = new List<int>();
            foreach (KeyValuePair<int, WebSession> session in m_sessions)
            {
                toDiscard.Add(session.Key);
            }

            foreach (int key in toDiscard)
            {
                LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::DiscardAllSessions", key, "Destroying session");
                DiscardSessionNoLock(key);
            }

            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::DiscardAllSessions", -1, "All sessions destroyed");
        }
    }
    /// <summary>
    /// Returns 0 to continue, 1 when the notification finished, 2 on error, and 3 when the request
    /// was handled.
    /// </summary>
    internal int ConvertResult(int sessionId, int callbackResult)
    {
        switch (callbackResult)
        {
            case NotificationFinished:
                {
                    LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::ConvertResult", sessionId, "Finished notification");
                    return CallbackResultNotificationFinished;
                }
            case NotificationHandledRequest:
                {
                    LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::ConvertResult", sessionId, "Request handled notifications");
                    // OnEndSession runs for this id before the finished result is returned.
                    OnEndSession(sessionId);
                    return CallbackResultFinished;
                }
            case NotificationError:
                {
                    WebSession ses = GetSession(sessionId);

                    // Only code 5 becomes 405. Any other value, including 0, becomes 500. Nothing
                    // is recorded when the session is unknown.
                    uint errorCode = Module1.GetLastError();

                    if (null != ses)
                    {
                        if (0x5 == errorCode) //access denied
                        {
                            ses.SetLastError(405);
                        }
                        else
                        {
                            ses.SetLastError(500);
                        }
                    }

                    LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::ConvertResult", sessionId, "Error");

                    return CallbackResultError;
                }
            // Any unlisted value lets processing continue.
            default:
                {
                    LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::ConvertResult", sessionId, "Default");
                    return CallbackResultContinue;
                }
        }
    }
}
