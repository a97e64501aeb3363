using System;
using System.Collections.Generic;
using System.Linq;
using Pelvedor.WebMonitoring.Logger;

/// <summary>
/// One session per connection id. It owns the native filter context, every block returned by
/// AllocMem and the active WebRequest, and it releases all three in FreeFunctions.
/// </summary>
public class WebSession : IDisposable
{
    private const string SourceFile = "c:\\builds\\16\\webmonitor\\release 2015\\sources\\release 2015\\src\\isapitranslator\\websession.cpp";

    public unsafe WebSession(int sessionId)
    {
        m_pFilterContext = null;
        m_sessionId = sessionId;
        m_allocatedMemory = new List<IntPtr>();
        // Stays 200 until SetLastError replaces it. GetLastError hands it back cast to int.
        m_lastErrorCode = 200;
        m_activeRequest = null;
        m_userToken = null;
        m_writeToClientPf = null;

        // The count is static and shared by every session, so it is changed only under the static
        // lock. FreeFunctions decrements it.
        lock (m_lockVar)
        {
            ++m_sessionCount;
        }
        
    }

    /// <summary>
	/// Cleanup logic for use of WebSession class.
	/// </summary>
    private unsafe void FreeFunctions()
    {
        LANDETROLog.LogInfo(SourceFile, "WebSession::!WebSession", m_sessionId, "Cleaning up after a session ...");

        //the filter context was created with new so we'll destroy it here with delete
        Module1.delete(m_pFilterContext);
        m_pFilterContext = null;

        LANDETROLog.LogInfo(SourceFile, "WebSession::!WebSession", m_sessionId, "Releasing {0} blocks of memory", m_allocatedMemory.Count);

        // Per-request blocks from AllocMemPerRequest belong to the WebRequest, not to
        // m_allocatedMemory, so they go away with this Dispose.
        if (null != m_activeRequest)
        {
            m_activeRequest.Dispose();
            m_activeRequest = null;
        }

        // Each block is returned under this session id, the same id that was passed to alloc_mem.
        for (int i = 0; i < m_allocatedMemory.Count; i++)
        {
            IntPtr pMemory = m_allocatedMemory[i];
            MemoryAllocator.free_mem(m_sessionId, (void*)pMemory);
        }
        // Emptying the list keeps these pointers from being handed to free_mem again.
        m_allocatedMemory.Clear();

        lock (m_lockVar)
        {
            --m_sessionCount;
        }
        LANDETROLog.LogInfo(SourceFile, "WebSession::!WebSession", m_sessionId, "There are still {0} sessions left", m_sessionCount);
    }

    private void detaching()
    {
        FreeFunctions();
    }

    /// <summary>
    /// Both branches run the same cleanup.
    /// </summary>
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

    /// <summary>
    /// Retrieve the request headers
    /// </summary>
    /// <returns></returns>
    public Dictionary<string, string> GetHeaders()
    {
        // Request-level getters and setters create a WebRequest on demand, so the delegated call
        // never sees a null m_activeRequest.
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        return m_activeRequest.GetHeaders();
    }

    /// <summary>
    /// Passes in header values for a modification request
    /// </summary>
    /// <param name="headers"></param>
    public void SetHeaders(Dictionary<string, string> headers)
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        m_activeRequest.SetHeaders(headers);
    }


    /// <summary>
    /// Retrieves value of named header
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public string GetHeader(string name)
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        return m_activeRequest.GetHeader(name);
    }


    /// <summary>
    /// Sets a value of named request header
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    public void SetHeader(string name, string value)
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        m_activeRequest.SetHeader(name, value);
    }

    /// <summary>
    /// Gets the server vars from the ActiveRequest
    /// </summary>
    /// <returns></returns>
    public Dictionary<string, string> GetServerVars()
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        //this path can't work right now
        return null;
    }

    /// <summary>
    /// Sets server variable on the ActiveRequest
    /// </summary>
    /// <param name="serverVars"></param>
    public void SetServerVars(Dictionary<string, string> serverVars)
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        m_activeRequest.SetServerVars(serverVars);
    }

    /// <summary>
    /// Retrieves value of a server variable by name. This method may be called by
    /// co-filters externally without a formal request context. 
    /// Creates an active request if none exists before attempting to get the server variable
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public string GetServerVar(string name)
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }
        return m_activeRequest.GetServerVar(name);
    }

    /// <summary>
    /// Sets the value of a server variable. This method may be called by
    /// co-filters externally without a formal request context. 
    /// Creates an active request if none exists before attempting to set the server variable
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    public void SetServerVar(string name, string value)
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        m_activeRequest.SetServerVar(name, value);
    }

    public unsafe _WPX_FILTER_CONTEXT* GetWPXFilterContext()
    {
        // The context is created lazily on first use. Both getters return the same block, and
        // GetFilterContext only reinterprets the pointer.
        if (null == m_pFilterContext)
        {
            InitFilterContext();
        }

        return m_pFilterContext;
    }

    public unsafe _HTTP_FILTER_CONTEXT* GetFilterContext()
    {
        if (null == m_pFilterContext)
        {
            InitFilterContext();
        }

        return (_HTTP_FILTER_CONTEXT*)m_pFilterContext;
    }

    /// <summary>
    /// The block lives until the session ends. Size is cast to uint unchecked, so -1 becomes
    /// 4294967295.
    /// </summary>
    public unsafe void* AllocMem(int size)
    {
        LANDETROLog.LogInfo(SourceFile, "WebSession::AllocMem", m_sessionId, "Allocating memory ...");

        IntPtr memory_pointer = new IntPtr(MemoryAllocator.alloc_mem(m_sessionId, (uint)size));
   
        LANDETROLog.LogInfo(SourceFile, "WebSession::AllocMem", m_sessionId, "Adding to list ...");

        m_allocatedMemory.Add(memory_pointer);
        
        LANDETROLog.LogInfo(SourceFile, "WebSession::AllocMem", m_sessionId, "Memory allocation completed");

        return memory_pointer.ToPointer();
    }

    /// <summary>
    /// Unlike AllocMem, this memory is tied to the current request and goes when EndRequest
    /// disposes it.
    /// </summary>
    public unsafe void* AllocMemPerRequest(int size)
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        return m_activeRequest.AllocMem(size);
    }

    public void SetWriteToClientPf(WriteToClientPf writeToClientPf)
    {
        // Stored on the session first so CreateNewActiveRequest passes it to every later request,
        // including ones made after EndRequest.
        m_writeToClientPf = writeToClientPf;

        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        // Needed when a request already exists. For a freshly created one it repeats what
        // CreateNewActiveRequest set.
        m_activeRequest.SetWriteToClientPf(writeToClientPf);

    }

    public WriteToClientPf GetWriteToClientPf()
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        return m_activeRequest.GetWriteToClientPf();

    }

    /// <summary>
    /// Kept only on the current request, so a request created after EndRequest starts without it.
    /// </summary>
    public void SetSendResponseHeadersPf(SendResponseHeadersPf pfSendResponseHeaders)
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        m_activeRequest.SetSendResponseHeadersPf(pfSendResponseHeaders);
    }

    public SendResponseHeadersPf GetSendResponseHeadersPf()
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        return m_activeRequest.GetSendResponseHeadersPf();

    }

    public void SetDisabledNotifications(UInt64 notifications)
    {
        m_disabledNotifications = notifications;
    }


    public void SetDisabledWPXNotifications(UInt64 notifications)
    {
        m_disabledWPXNotifications = notifications;
    }


    public bool IsNotificationDisabled(UInt64 notificationFlag)
    {
        // True if any bit of the flag is in the mask. A zero flag always gives false, and the
        // default mask of 0 disables nothing.
        if ((m_disabledNotifications & notificationFlag) != 0)
            return true;
	    else
		    return false;
    }


    public bool IsWPXNotificationDisabled(UInt64 notificationFlag)
    {
        if ((m_disabledWPXNotifications & notificationFlag) != 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// SetLastError
    /// 
    ///Sets the HTTP error code of this WebFilter process
    /// </summary>
    /// <param name="code"></param>
    public void SetLastError( uint code )
    {
	    m_lastErrorCode = code;
    }


    /// <summary>
    /// Turns around and gives you back what you put in to pre-existing error codes in SetLastError method.
    /// </summary>
    /// <returns></returns>
    public int GetLastError( )
    {
        return (int) m_lastErrorCode;
    }

    /// <summary>
    /// EndRequest
    /// 
    /// 
    ///Call this after an request/response has reached an end. 
    /// </summary>
    public void EndRequest()
    {
        // Only the request is dropped. The filter context and AllocMem blocks stay until the
        // session is disposed, and the next request-level call creates a fresh WebRequest.
        if (null != m_activeRequest)
        {
            m_activeRequest.Dispose();
            m_activeRequest = null;
        }
        
    }

    public bool GetHeadersMod()
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }

        return m_activeRequest.GetHeadersMod();
    }

    public unsafe void* GetUserToken()
    {
        return m_userToken;
    }

    public unsafe void SetUserToken(IntPtr userToken)
    {
        // IntPtr.Zero stores a null token.
        m_userToken = userToken.ToPointer();
    }

    /// <summary>
    /// InitFilterContext
    /// 
    ///Sets up the filter context the first time it's used 
    /// </summary>
    unsafe void InitFilterContext()
    {
        // Runs only while no context exists, so repeated calls keep the first block.
        if (null == m_pFilterContext)
        {
            LANDETROLog.LogInfo(SourceFile, "WebSession::InitFilterContext", m_sessionId, "Initializing filter context");

            // 60 bytes hold the 15 ints written below: indexes 0 to 14, times 4 bytes, gives 60.
            m_pFilterContext = (_WPX_FILTER_CONTEXT*)Module1.@new(60u);

            int* context = (int*)m_pFilterContext;
            context[0] = 60; //size of the structure
            context[1] = 393216; //context revision

            context[2] = 0; //not modified

            // Carries the session id inside the native context.
            context[3] = m_sessionId;

            context[4] = 0;
            context[5] = 0;

            context[6] = Module1.yc;
            context[7] = Module1.yd;
            context[8] = Module1.ye;
            context[9] = Module1.yf;
            context[10] = Module1.yg;
            context[11] = Module1.yh;
            context[12] = Module1.yi;
            context[13] = Module1.yj;
            context[14] = Module1.yk;
        }
    }

    /// <summary>
    /// Callers check for null first. An existing request would be overwritten without Dispose.
    /// </summary>
    void CreateNewActiveRequest()
    {
        m_activeRequest = new WebRequest(m_sessionId);
        m_activeRequest.SetWriteToClientPf(m_writeToClientPf);
    }

    void CreateActiveRequestIfNecessary()
    {
        if (null == m_activeRequest)
        {
            CreateNewActiveRequest();
        }
    }

    private static int m_sessionCount = 0;
    private static string m_lockVar = "Lock var session count";

    private unsafe _WPX_FILTER_CONTEXT* m_pFilterContext;
    private int m_sessionId;
    private List<IntPtr> m_allocatedMemory;
    private UInt64 m_disabledNotifications;
    private UInt64 m_disabledWPXNotifications;
    private UInt32 m_lastErrorCode;
    private WebRequest m_activeRequest;
    private unsafe void* m_userToken;
    private WriteToClientPf m_writeToClientPf;
}
