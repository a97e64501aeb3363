using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pelvedor.WebMonitoring.Logger;

/// <summary>
/// Callback that sends the response status line and any extra headers for the given session.
/// </summary>
public delegate void SendResponseHeadersPf(int sessionId, string status, string[] extraHeaders);

/// <summary>
/// U1 marshals the returned bool as a single byte.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
public delegate bool WriteToClientPf(int sessionId, byte[] data);

/// <summary>
/// Data of one request. Native blocks taken through AllocMem belong to this object and are freed on
/// Dispose or finalization.
/// </summary>
public class WebRequest : IDisposable
{
	private Dictionary<string, string> m_headers;
	private Dictionary<string, string> m_serverVars;
	private WriteToClientPf m_writeToClientPf;
	private SendResponseHeadersPf m_sendResponseHeadersPf;
	private List<IntPtr> m_allocatedMemory;
	private bool m_headersMod;
	private int m_parentSessionId;

	private const string SourceFile = "c:\\builds\\16\\webmonitor\\release 2015\\sources\\release 2015\\src\\isapitranslator\\webrequest.cpp";

	/**
	 * Constructor
	 */
	public WebRequest(int sessionId)
	{
		m_serverVars = null;
		m_headers = null;
		m_headersMod = false;
		m_parentSessionId = sessionId;
		m_allocatedMemory = new List<IntPtr>();
	}

	/**
	 * Destructor, cleans up everything
	 */
	public void Dispose()
	{
		Dispose(true);
		// The blocks are already freed at this point, so the finalizer does not need to run.
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Only the Dispose path checks the -1 marker. The finalizer releases directly.
		if (disposing)
		{
			DestructorWrapper();
		}
		else
		{
			ReleaseMemory();
		}
	}

	/**
	 * Finalizer
	 */
	~WebRequest()
	{
		Dispose(false);
	}

	private unsafe void ReleaseMemory()
	{
		LANDETROLog.LogInfo(SourceFile, "WebRequest::!WebRequest", m_parentSessionId, "Cleaning up after a request");
		LANDETROLog.LogInfo(SourceFile, "WebRequest::!WebRequest", m_parentSessionId, "Releasing {0} blocks of memory", m_allocatedMemory.Count);

		// Each block is freed under the same session id it was allocated with.
		for (int i = 0; i < m_allocatedMemory.Count; i++)
		{
			IntPtr ptr = m_allocatedMemory[i];
			MemoryAllocator.free_mem(m_parentSessionId, ptr.ToPointer());
		}

		// Clearing the list means a repeated release finds nothing to free.
		m_allocatedMemory.Clear();

		m_parentSessionId = -1; // marker, so that we don't call it twice
	}

	private void DestructorWrapper()
	{
		if (m_parentSessionId != -1) // if the finalizer wasn't called yet
			ReleaseMemory();
	}

	/**
	 * Get the headers dictionary
	 */
	public Dictionary<string, string> GetHeaders()
	{
		return m_headers;
	}

	/**
	 * Set the headers dictionary
	 */
	public void SetHeaders(Dictionary<string, string> headers)
	{
		m_headers = headers;
	}

	/**
	 * Get a specified header from the headers dictionary
	 */
	public string GetHeader(string name)
	{
		// Returns null when no dictionary is set and an empty string when the name is missing, so
		// callers can tell the two cases apart.
		if (m_headers == null) return null;

		if (m_headers.ContainsKey(name))
		{
			return m_headers[name];
		}

		return "";
	}

	/**
	 * Set a specified header to the headers dictionary
	 */
	public void SetHeader(string name, string value)
	{
		// Does nothing when no dictionary is set. The modified flag is raised even if the value is
		// unchanged.
		if (m_headers != null)
		{
			if (m_headers.ContainsKey(name))
			{
				m_headers[name] = value;
			}
			else
			{
				m_headers.Add(name, value);
			}

			m_headersMod = true;
		}
	}

	/**
	 * Get the server variables dictionary
	 */
	public Dictionary<string, string> GetServerVars()
	{
		return m_serverVars;
	}

	/**
	 * Set the server variables dictionary
	 */
	public void SetServerVars(Dictionary<string, string> serverVars)
	{
		m_serverVars = serverVars;
	}

	/**
	 * Get a specified variable from the server vars dictionary
	 */
	public string GetServerVar(string name)
	{
		// Returns null when no dictionary is set and an empty string when the name is missing.
		if (m_serverVars == null) return null;

		if (m_serverVars.ContainsKey(name))
		{
			return m_serverVars[name];
		}

		return "";
	}

	/**
	 * Set a specified variable to the server vars dictionary
	 */
	public void SetServerVar(string name, string value)
	{
		// Does nothing when no dictionary is set. This does not touch the headers-modified flag.
		if (m_serverVars != null)
		{
			if (m_serverVars.ContainsKey(name))
			{
				m_serverVars[name] = value;
			}
			else
			{
				m_serverVars.Add(name, value);
			}
		}
	}

	/**
	 * Call the module to allocate memory
	 */
	public unsafe void* AllocMem(int size)
	{
		LANDETROLog.LogInfo(SourceFile, "WebRequest::AllocMem", m_parentSessionId, "Allocating memory ...");
		// The size is cast to uint, so -1 becomes 4294967295.
		IntPtr memptr = new IntPtr(MemoryAllocator.alloc_mem(m_parentSessionId, (uint)size));
		LANDETROLog.LogInfo(SourceFile, "WebRequest::AllocMem", m_parentSessionId, "Adding to list ...");
		// The block is recorded so ReleaseMemory frees it. Callers must not free it themselves.
		m_allocatedMemory.Add(memptr);
		LANDETROLog.LogInfo(SourceFile, "WebRequest::AllocMem", m_parentSessionId, "Memory allocation completed");
		return memptr.ToPointer();
	}

	/**
	 * Set the writeToClientPf property
	 */
	public void SetWriteToClientPf(WriteToClientPf writeToClientPf)
	{
		m_writeToClientPf = writeToClientPf;
	}

	/**
	 * Get the writeToClientPf property
	 */
	public WriteToClientPf GetWriteToClientPf()
	{
		return m_writeToClientPf;
	}

	/**
	 * Set the sendResponseHeadersPf property
	 */
	public void SetSendResponseHeadersPf(SendResponseHeadersPf pfSendResponseHeaders)
	{
		m_sendResponseHeadersPf = pfSendResponseHeaders;
	}

	/**
	 * Get the sendResponseHeadersPf property
	 */
	public SendResponseHeadersPf GetSendResponseHeadersPf()
	{
		return m_sendResponseHeadersPf;
	}

	/**
	 * Check if the request headers are modified
	 */
	public bool GetHeadersMod()
	{
		// Reading resets the flag. A second call returns false until SetHeader runs again.
		bool bRet = m_headersMod;

		m_headersMod = false;

		return bRet;
	}
}
