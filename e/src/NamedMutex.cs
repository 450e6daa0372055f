/// <summary>
/// A mutex that every process opening the same name shares; the thread that waits must signal.
/// </summary>
class NamedMutex : System.IDisposable
{
    private System.Threading.Mutex m_mutex;

    public unsafe NamedMutex(System.SByte* name)
    {
        m_mutex = new System.Threading.Mutex(false, System.Runtime.InteropServices.Marshal.PtrToStringUTF8((System.IntPtr)name));
    }

    public void Wait()
    {
        m_mutex.WaitOne();
    }

    public void Signal()
    {
        m_mutex.ReleaseMutex();
    }

    public void Dispose()
    {
        m_mutex.Dispose();
    }
}
