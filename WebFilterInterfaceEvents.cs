using System;
using System.Collections.Generic;
using Pelvedor.WebMonitoring.Logger;

public partial class WebFilterInterface
{
    public int OnReadRawData(int sessionId, ref byte[] data, ref int size)
    {
        return OnRawData("OnReadRawData", HttpFilterFlags.SF_NOTIFY_READ_RAW_DATA, sessionId, ref data, ref size);
    }

    public int OnSendRawData(int sessionId, ref byte[] data, ref int size)
    {
        return OnRawData("OnSendRawData", HttpFilterFlags.SF_NOTIFY_SEND_RAW_DATA, sessionId, ref data, ref size);
    }

    public int OnProcessResponseHeaders(int sessionId, ref byte[] data, ref int size)
    {
        return OnRawData("OnProcessResponseHeaders", HttpFilterFlags.SF_NOTIFY_SEND_RESPONSE, sessionId, ref data, ref size);
    }

    /// <summary>
    /// Shared by the three raw-data events; the filter may swap the buffer or change the size, and
    /// both go back to the caller.
    /// </summary>
    private int OnRawData(string name, uint notification, int sessionId, ref byte[] data, ref int size)
    {
        // When this is false every event returns 0 at once, with no logging and no session
        // created.
        if (!Module1.aiv())
        {
            return 0;
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::" + name, sessionId, "Begin " + name);

        HttpFilterRawData rawData = new HttpFilterRawData { Data = data, Size = size };
        // The first event seen for an id creates its session.
        int result = Notify(GetOrAddSession(sessionId), notification, false, rawData);
        data = rawData.Data;
        size = rawData.Size;

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::" + name, sessionId, "End " + name);

        return ConvertResult(sessionId, result);
    }

    /// <summary>
    /// The filter reads and changes the headers (and the "URL" entry) through the context's
    /// callbacks; headers comes back as the filter left it, overrideHeaders tells whether it set one.
    /// </summary>
    public int OnBeginRequest(int sessionId, ref Dictionary<string, string> headers, SendResponseHeadersPf pfSendResponseHeaders, ref bool overrideHeaders)
    {
        if (!Module1.aiv())
        {
            return 0;
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnBeginRequest", sessionId, "Begin OnBeginRequest");

        WebSession ses = GetOrAddSession(sessionId);
        // Stored before Notify so the filter's callbacks can read and change them during the
        // notification.
        ses.SetHeaders(headers);
        ses.SetSendResponseHeadersPf(pfSendResponseHeaders);

        int result = Notify(ses, HttpFilterFlags.SF_NOTIFY_PREPROC_HEADERS, false, null);

        // Read back before ConvertResult, which may end the session.
        headers = ses.GetHeaders() ?? headers;
        // Read before ConvertResult for the same reason as the headers.
        overrideHeaders = ses.GetHeadersMod();

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnBeginRequest", sessionId, "End OnBeginRequest, headers modified: {0}", overrideHeaders);

        return ConvertResult(sessionId, result);
    }

    public int OnAuthenticationComplete(int sessionId, IntPtr userToken)
    {
        if (!Module1.aiv())
        {
            return 0;
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnAuthenticationComplete", sessionId, "Begin OnAuthenticationComplete");

        WebSession ses = GetOrAddSession(sessionId);
        // The token is kept on the session for later events as well as being sent with this one.
        ses.SetUserToken(userToken);

        int result = Notify(ses, HttpFilterFlags.SF_NOTIFY_AUTH_COMPLETE, false, userToken);

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnAuthenticationComplete", sessionId, "End OnAuthenticationComplete");

        return ConvertResult(sessionId, result);
    }

    public int OnRouting(int sessionId, ref string server, ref int port)
    {
        if (!Module1.aiv())
        {
            return 0;
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnRouting", sessionId, "Begin OnRouting {0}:{1}", server, port);

        HttpFilterRouting routing = new HttpFilterRouting { Server = server, Port = port };
        // Routing is a WPX notification, so the WPX wanted and disabled checks apply rather than
        // the SF ones.
        int result = Notify(GetOrAddSession(sessionId), HttpFilterFlags.WPX_NOTIFY_ROUTING, true, routing);
        server = routing.Server;
        port = routing.Port;

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnRouting", sessionId, "End OnRouting {0}:{1}", server, port);

        return ConvertResult(sessionId, result);
    }

    public void OnEndRequest(int sessionId)
    {
        if (!Module1.aiv())
        {
            return;
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnEndRequest", sessionId, "Begin OnEndRequest");

        // GetSession, not GetOrAddSession: an unknown id is logged and ignored instead of creating
        // a session.
        WebSession ses = GetSession(sessionId);

        if (null == ses)
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnEndRequest", sessionId, "Session not found");
            return;
        }

        // The filter's answer is ignored; EndRequest runs whatever it returns.
        Notify(ses, HttpFilterFlags.SF_NOTIFY_END_OF_REQUEST, false, null);
        ses.EndRequest();

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnEndRequest", sessionId, "End OnEndRequest");
    }

    public void OnLog(int sessionId, string clientIp, string user, string site, string method, string path, string query, int httpStatus, int win32Status, int bytesSent, int bytesReceived, int accessMs)
    {
        if (!Module1.aiv())
        {
            return;
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnLog", sessionId, "Begin OnLog");

        WebSession ses = GetSession(sessionId);

        if (null == ses)
        {
            LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnLog", sessionId, "Session not found");
            return;
        }

        Notify(ses, HttpFilterFlags.SF_NOTIFY_LOG, false, new HttpFilterLog
        {
            ClientHostName = clientIp, ClientUserName = user, ServerName = site, Operation = method, Target = path, Parameters = query,
            HttpStatus = httpStatus, Win32Status = win32Status, BytesSent = bytesSent, BytesRecvd = bytesReceived, MsTimeForProcessing = accessMs
        });

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnLog", sessionId, "End OnLog");
    }

    public void OnEndSession(int sessionId)
    {
        if (!Module1.aiv())
        {
            return;
        }

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnEndSession", sessionId, "Begin OnEndSession");

        WebSession ses = GetSession(sessionId);

        // The answer is not converted: ConvertResult calls OnEndSession itself.
        if (null != ses)
        {
            Notify(ses, HttpFilterFlags.SF_NOTIFY_END_OF_NET_SESSION, false, null);
        }

        // Runs even when no session was found.
        DiscardSession(sessionId);

        LANDETROLog.LogInfo(SourceFile, "WebFilterInterface::OnEndSession", sessionId, "End OnEndSession");
    }

    /// <summary>
    /// Sends one notification to the filter; one it didn't ask for, or has disabled for the
    /// session, is not sent and lets processing continue.
    /// </summary>
    private int Notify(WebSession ses, uint notificationType, bool wpx, object notification)
    {
        // The per-session check runs only for notifications the filter asked for; WPX and SF types
        // are checked against separate disabled sets.
        if (!Module1.IsNotificationWanted(notificationType, wpx) ||
            (wpx ? ses.IsWPXNotificationDisabled(notificationType) : ses.IsNotificationDisabled(notificationType)))
        {
            return 0;
        }

        return (int)Module1.HttpFilterProc(ses, notificationType, notification);
    }
}
