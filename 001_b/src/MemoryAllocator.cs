using Pelvedor.WebMonitoring.Logger;

internal class MemoryAllocator
{
    public static unsafe void shutdown()
    {
        // Run only once no session still holds blocks from this heap.
        Module1.HeapDestroy(m_hHeap);
    }

    public static unsafe void* alloc_mem(int sessionId, uint size)
    {
        return null;
    }

    public static unsafe void free_mem(int sessionId, void* block)
    {
    }

    static unsafe void* m_hHeap = null;
    static int m_blockCount = 0;
}
