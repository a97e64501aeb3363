using System;
using System.Collections.Generic;
using Pelvedor.WebMonitoring.Logger;

public partial class WebFilterInterface
{
    public int OnReadRawData(int sessionId, ref byte[] data, ref int size)
    {
        return 0;
    }

    public int OnSendRawData(int sessionId, ref byte[] data, ref int size)
    {
        return 0;
    }

    public int OnProcessResponseHeaders(int sessionId, ref byte[] data, ref int size)
    {
        return 0;
    }

    public int OnBeginRequest(int sessionId, ref Dictionary<string, string> headers, SendResponseHeadersPf pfSendResponseHeaders, ref bool overrideHeaders)
    {
        return 0;
    }

    public int OnAuthenticationComplete(int sessionId, IntPtr userToken)
    {
        return 0;
    }

    public int OnRouting(int sessionId, ref string server, ref int port)
    {
        return 0;
    }

    public void OnEndRequest(int sessionId)
    {
    }

    public void OnLog(int sessionId, string clientIp, string user, string site, string method, string path, string query, int httpStatus, int win32Status, int bytesSent, int bytesReceived, int accessMs)
    {
    }

    public void OnEndSession(int sessionId)
    {
    }
}
