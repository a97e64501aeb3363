using System.Runtime.InteropServices;

/// <summary>
/// The filter context block WebSession fills: 15 ints, 60 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 60)]
public struct _WPX_FILTER_CONTEXT
{
}

/// <summary>
/// The same block seen as ISAPI's filter context; ulReserved carries the session id and the nine
/// callback slots hold Module1.yc..yk.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 60)]
public struct _HTTP_FILTER_CONTEXT
{
    public int cbSize;
    public int Revision;
    public int ServerContext;
    public int ulReserved;
    public int fIsSecurePort;
    public int pFilterContext;
    public int GetServerVariable, SetServerVariable, GetHeader, SetHeader, AllocMem, WriteClient,
        SendResponseHeaders, DisableNotifications, DisableWPXNotifications;
}
