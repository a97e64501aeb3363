using System;

/// <summary>
/// The managed face of a web filter (an ISAPI filter's GetFilterVersion, HttpFilterProc and
/// TerminateFilter). Module1.aiu loads the class named by the ProxyMonitorFilter setting.
/// </summary>
public interface IHttpFilter
{
    /// <summary>
    /// Returns the SF_NOTIFY_* flags of the notifications wanted and sets wpxFlags to the
    /// WPX_NOTIFY_* ones; no other notification is sent.
    /// </summary>
    uint GetFilterVersion(out uint wpxFlags);

    /// <summary>
    /// pfc is the session's filter context (the 60-byte block); the filter passes it to the
    /// callbacks in Module1. notification is an HttpFilterRawData (raw data, response headers),
    /// HttpFilterRouting, HttpFilterLog, the user token (IntPtr) for AUTH_COMPLETE, or null.
    /// Returns an SF_STATUS_* value.
    /// </summary>
    uint HttpFilterProc(IntPtr pfc, uint notificationType, object notification);

    void TerminateFilter();
}

/// <summary>
/// ISAPI notification and status values, and the routing notification of the WPX extension.
/// </summary>
public static class HttpFilterFlags
{
    public const uint SF_NOTIFY_SEND_RESPONSE = 0x00000040;
    public const uint SF_NOTIFY_END_OF_REQUEST = 0x00000080;
    public const uint SF_NOTIFY_END_OF_NET_SESSION = 0x00000100;
    public const uint SF_NOTIFY_LOG = 0x00000200;
    public const uint SF_NOTIFY_SEND_RAW_DATA = 0x00000400;
    public const uint SF_NOTIFY_PREPROC_HEADERS = 0x00004000;
    public const uint SF_NOTIFY_READ_RAW_DATA = 0x00008000;
    public const uint SF_NOTIFY_AUTH_COMPLETE = 0x04000000;

    public const uint WPX_NOTIFY_ROUTING = 0x00000001;

    public const uint SF_STATUS_REQ_FINISHED = 0x08000000;
    public const uint SF_STATUS_REQ_NEXT_NOTIFICATION = 0x08000002;
    public const uint SF_STATUS_REQ_HANDLED_NOTIFICATION = 0x08000003;
    public const uint SF_STATUS_REQ_ERROR = 0x08000004;
}

public class HttpFilterRawData
{
    public byte[] Data;
    public int Size;
}

public class HttpFilterRouting
{
    public string Server;
    public int Port;
}

public class HttpFilterLog
{
    public string ClientHostName, ClientUserName, ServerName, Operation, Target, Parameters;
    public int HttpStatus, Win32Status, BytesSent, BytesRecvd, MsTimeForProcessing;
}
