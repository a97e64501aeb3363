using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pelvedor.WebMonitoring.Logger;

/// <summary>
/// The translator's native side: loads the filter and gives it memory and callbacks.
/// </summary>
internal static unsafe class Module1
{
    private const string SourceFile = "Module1";

    internal static int yc, yd, ye, yf, yg, yh, yi, yj, yk;

    private static IHttpFilter m_filter;
    private static uint m_notifications;
    private static uint m_wpxNotifications;
    private static Delegate[] m_callbacks; // keeps the delegates behind yc..yk alive
    [ThreadStatic] private static uint m_lastError;

    private delegate string GetPf(IntPtr pfc, string name);
    private delegate bool SetPf(IntPtr pfc, string name, string value);
    private delegate IntPtr AllocMemPf(IntPtr pfc, uint size, uint reserved);
    private delegate bool WriteClientPf(IntPtr pfc, byte[] data);
    private delegate void ResponseHeadersPf(IntPtr pfc, string status, string[] extraHeaders);
    private delegate void FlagsPf(IntPtr pfc, uint flags);

    /// <summary>
    /// Loads the filter class named by the ProxyMonitorFilter setting ("type, assembly"); none
    /// named, or one that fails to load, leaves the proxy unfiltered.
    /// </summary>
    internal static void aiu()
    {
        string name = ProxyEngine.Properties.Settings.Default.ProxyMonitorFilter;

        if (string.IsNullOrEmpty(name))
        {
            LANDETROLog.LogInfo(SourceFile, "Module1::aiu", -1, "No filter named, running unfiltered");
            return;
        }

        try
        {
            Load((IHttpFilter)Activator.CreateInstance(Type.GetType(name, true)));
            LANDETROLog.LogInfo(SourceFile, "Module1::aiu", -1, "Filter {0} loaded, notifications 0x{1:x}, WPX 0x{2:x}", name, m_notifications, m_wpxNotifications);
        }
        catch (Exception ex)
        {
            LANDETROLog.LogError(SourceFile, "Module1::aiu", -1, "Filter {0} not loaded: {1}", name, ex.Message);
        }
    }

    internal static void Load(IHttpFilter filter)
    {
        m_notifications = filter.GetFilterVersion(out m_wpxNotifications);
        m_filter = filter;

        // A 32-bit process keeps the callbacks' function pointers in the context's int slots; in a
        // 64-bit one they don't fit, the slots stay 0 and the managed filter calls them directly.
        if (4 == IntPtr.Size)
        {
            m_callbacks = new Delegate[] { new GetPf(GetServerVariable), new SetPf(SetServerVariable), new GetPf(GetHeader),
                new SetPf(SetHeader), new AllocMemPf(AllocMem), new WriteClientPf(WriteClient),
                new ResponseHeadersPf(SendResponseHeaders), new FlagsPf(DisableNotifications), new FlagsPf(DisableWPXNotifications) };
            int[] slots = Array.ConvertAll(m_callbacks, d => Marshal.GetFunctionPointerForDelegate(d).ToInt32());
            yc = slots[0]; yd = slots[1]; ye = slots[2]; yf = slots[3]; yg = slots[4];
            yh = slots[5]; yi = slots[6]; yj = slots[7]; yk = slots[8];
        }
    }

    internal static bool aiv()
    {
        return null != m_filter;
    }

    internal static void aiw()
    {
        IHttpFilter filter = m_filter;
        m_filter = null;
        yc = yd = ye = yf = yg = yh = yi = yj = yk = 0;
        m_callbacks = null;
        filter.TerminateFilter();
        MemoryAllocator.shutdown();
    }

    /// <summary>
    /// Whether the filter asked for the notification (wpx: a WPX_NOTIFY_* flag).
    /// </summary>
    internal static bool IsNotificationWanted(uint notificationType, bool wpx)
    {
        return 0 != ((wpx ? m_wpxNotifications : m_notifications) & notificationType);
    }

    internal static uint HttpFilterProc(WebSession session, uint notificationType, object notification)
    {
        m_lastError = 0;
        return m_filter.HttpFilterProc(new IntPtr(session.GetFilterContext()), notificationType, notification);
    }

    /// <summary>
    /// The error code the filter set (SetLastError) before its last answer on this thread.
    /// </summary>
    internal static uint GetLastError()
    {
        return m_lastError;
    }

    internal static void SetLastError(uint code)
    {
        m_lastError = code;
    }

    // The callbacks: pfc is the filter context, whose ulReserved is the session id.
    private static WebSession Session(IntPtr pfc)
    {
        return WebFilterInterface.GetSession(((_HTTP_FILTER_CONTEXT*)pfc)->ulReserved);
    }

    internal static string GetServerVariable(IntPtr pfc, string name)
    {
        return Session(pfc).GetServerVar(name);
    }

    internal static bool SetServerVariable(IntPtr pfc, string name, string value)
    {
        Session(pfc).SetServerVar(name, value);
        return true;
    }

    internal static string GetHeader(IntPtr pfc, string name)
    {
        return Session(pfc).GetHeader(name);
    }

    internal static bool SetHeader(IntPtr pfc, string name, string value)
    {
        Session(pfc).SetHeader(name, value);
        return true;
    }

    /// <summary>
    /// A block that lives until the session ends, or (reserved not 0) until the request ends.
    /// </summary>
    internal static IntPtr AllocMem(IntPtr pfc, uint size, uint reserved)
    {
        WebSession session = Session(pfc);
        return new IntPtr(0 == reserved ? session.AllocMem((int)size) : session.AllocMemPerRequest((int)size));
    }

    internal static bool WriteClient(IntPtr pfc, byte[] data)
    {
        WriteToClientPf writeToClient = Session(pfc).GetWriteToClientPf();
        return null != writeToClient && writeToClient(((_HTTP_FILTER_CONTEXT*)pfc)->ulReserved, data);
    }

    internal static void SendResponseHeaders(IntPtr pfc, string status, string[] extraHeaders)
    {
        SendResponseHeadersPf sendResponseHeaders = Session(pfc).GetSendResponseHeadersPf();
        if (null != sendResponseHeaders)
        {
            sendResponseHeaders(((_HTTP_FILTER_CONTEXT*)pfc)->ulReserved, status, extraHeaders);
        }
    }

    internal static void DisableNotifications(IntPtr pfc, uint flags)
    {
        Session(pfc).SetDisabledNotifications(flags);
    }

    internal static void DisableWPXNotifications(IntPtr pfc, uint flags)
    {
        Session(pfc).SetDisabledWPXNotifications(flags);
    }

    internal static void* @new(uint size)
    {
        return Marshal.AllocHGlobal((int)size).ToPointer();
    }

    internal static void delete(void* block)
    {
        Marshal.FreeHGlobal(new IntPtr(block));
    }

    /// <summary>
    /// A heap is a set of unmanaged blocks behind a GCHandle; HeapDestroy frees what is left in it.
    /// </summary>
    internal static void* HeapCreate()
    {
        return GCHandle.ToIntPtr(GCHandle.Alloc(new HashSet<IntPtr>())).ToPointer();
    }

    internal static void* HeapAlloc(void* heap, uint size)
    {
        IntPtr block = Marshal.AllocHGlobal((int)size);
        ((HashSet<IntPtr>)GCHandle.FromIntPtr(new IntPtr(heap)).Target).Add(block);
        return block.ToPointer();
    }

    internal static void HeapFree(void* heap, void* block)
    {
        if (((HashSet<IntPtr>)GCHandle.FromIntPtr(new IntPtr(heap)).Target).Remove(new IntPtr(block)))
        {
            Marshal.FreeHGlobal(new IntPtr(block));
        }
    }

    internal static void HeapDestroy(void* heap)
    {
        if (null == heap)
        {
            return;
        }

        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(heap));
        foreach (IntPtr block in (HashSet<IntPtr>)handle.Target)
        {
            Marshal.FreeHGlobal(block);
        }
        handle.Free();
    }
}
