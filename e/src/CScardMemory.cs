using System;

/// <summary>
/// Takes ownership of pvMem and releases it through Module1.free on Dispose. hContext is 0 when the
/// two-argument constructor is used.
/// </summary>
class CScardMemory : System.IDisposable
{
    private ulong m_memLen;
    private ulong m_hContext;
    public unsafe void* m_pvMem;
    public unsafe CScardMemory(void* pvMem, ulong memLen, ulong hContext)
    {
        m_memLen = memLen;
        m_hContext = hContext;
        m_pvMem = pvMem;
    }
    public unsafe CScardMemory(void* pvMem, ulong memLen)
    {
        m_memLen = memLen;
        m_hContext = 0UL;
        m_pvMem = pvMem;
    }
    unsafe void Cleanup()
    {
        Module1.free(m_pvMem);
        // Pointer and length are reset after release.
        m_pvMem = null;
        m_memLen = 0UL;
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Cleanup();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}
