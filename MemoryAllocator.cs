using Pelvedor.WebMonitoring.Logger;

internal class MemoryAllocator
{
    public static unsafe void shutdown()
    {
        // Run only once no session still holds blocks from this heap.
        Module1.HeapDestroy(m_hHeap);
        m_hHeap = null;
        m_blockCount = 0;
    }

    public static unsafe void* alloc_mem(int sessionId, uint size)
    {
        lock (m_lock)
        {
            if (null == m_hHeap)
            {
                m_hHeap = Module1.HeapCreate();
            }

            ++m_blockCount;
            return Module1.HeapAlloc(m_hHeap, size);
        }
    }

    public static unsafe void free_mem(int sessionId, void* block)
    {
        lock (m_lock)
        {
            if (null != m_hHeap && null != block)
            {
                Module1.HeapFree(m_hHeap, block);
                --m_blockCount;
            }
        }
    }

    static unsafe void* m_hHeap = null;
    static int m_blockCount = 0;
    static readonly object m_lock = new object();
}
