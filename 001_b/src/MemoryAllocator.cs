using Pelvedor.WebMonitoring.Logger;

internal class MemoryAllocator
{
    public static unsafe void shutdown()
    {
        // Run only once no session still holds blocks from this heap.
        Module1.HeapDestroy(m_hHeap);
    }

    static unsafe void* m_hHeap = null;
    static int m_blockCount = 0;
}
