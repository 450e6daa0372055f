/*
 * Supplies the locking primitives and the abstract reader base. CCriticalSection wraps a pthread
 * mutex held in natively allocated memory. RAIICriticalSection enters one lazily created,
 * process-wide section on construction and leaves it on Dispose, and RAIINamedMutex does the same
 * with a named mutex it owns. CSCardReader declares the operations each reader kind implements,
 * plus two locks: the reader mutex behind LockReader and the transaction mutex that CSCardCard
 * takes through beginTransaction and endTransaction.
 */
using System;

class CCriticalSection : System.IDisposable
{
    unsafe void* m_mutex;
    public unsafe CCriticalSection()
    {
        m_mutex = Module1.malloc(Module1.pthread_mutex_sizeof());
        // The null attribute pointer gives the mutex the default POSIX attributes.
        Module1.pthread_mutex_init(m_mutex, 0L);
    }
    unsafe void DestroyMutex()
    {
        Module1.pthread_mutex_destroy(m_mutex);
        Module1.free(m_mutex);
        // With the pointer nulled, later Enter and Leave calls do nothing rather than touch freed
        // memory.
        m_mutex = null;
    }
    public unsafe void Enter()
    {
        void* mutex = m_mutex;
        if (mutex != null)
        {
            Module1.pthread_mutex_lock(mutex);
        }
    }
    public unsafe void Leave()
    {
        void* mutex = m_mutex;
        if (mutex != null)
        {
            Module1.pthread_mutex_unlock(mutex);
        }
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            DestroyMutex();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}

class RAIICriticalSection : System.IDisposable
{
    /// <summary>
    /// A single section shared by every RAIICriticalSection, so all such using blocks in the
    /// process run one at a time.
    /// </summary>
    static CCriticalSection cs;

    static bool created=false;
    static readonly object creating = new object();
    public RAIICriticalSection()
    {
        // The first constructors may run on several threads at once; only one creates the section.
        lock (creating)
        {
            if (!created)
            {
                cs = new CCriticalSection();
                created = true;
            }
        }
        // The section is entered outside the creation lock, so a thread waiting on the section
        // does not hold up other threads' creation check.
        cs.Enter();
    }
    void LeaveSection()
    {
        cs.Leave();
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            LeaveSection();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}

class RAIINamedMutex : System.IDisposable
{
    NamedMutex m_namedMutex;
    public unsafe RAIINamedMutex(System.SByte* name)
    {
        m_namedMutex = new NamedMutex(name);
        // The constructor blocks until the named mutex is obtained; Dispose signals it and then
        // disposes it.
        m_namedMutex.Wait();
    }
    void Release()
    {
        m_namedMutex.Signal();
        NamedMutex namedMutex = m_namedMutex;
        if (namedMutex != null)
        {
            namedMutex.Dispose();
        }
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}

abstract partial class CSCardReader : System.IDisposable
{
    /// <summary>
    /// Set by startup and cleared by shutdown in BLEReader.
    /// </summary>
    protected bool m_startedUp;
    protected CSCardCard m_card;
    protected CSCardContext m_parentContext;
    protected NamedMutex m_transactionNamedMutex;
    protected NamedMutex m_hidReaderNamedMutex;
    protected NamedMutex m_readerNamedMutex;
    protected System.String m_name;
    protected System.String m_id;
    protected int m_index;
    protected System.UInt16 m_activityCounter;
    protected static SelriLio.BLEDeviceWatcher m_watcher = SelriLio.BLEDeviceWatcher.GetInstance();
    public static int defaultAutoDisconnectTimeout = 45000;
    public abstract bool startup();
    public abstract bool shutdown();
    public abstract unsafe bool getCurrentStatus(uint* dwState, bool bForce);
    public abstract unsafe bool getStatus(SCARD_READERSTATEW* state);
    public abstract unsafe bool getStatus(SCARD_READERSTATEA* state);
    public abstract bool powerCard();
    public abstract bool unpowerCard(bool bFullDisconnect);
    public abstract bool resetCard();
    public abstract bool negotiateCard();
    public abstract unsafe uint transmitCard(uint activeProtocol, byte* sendBuffer, System.UInt16 sendLength, byte* recvBuffer, System.UInt16* pRecvLength, System.UInt16 expectedRecvLength);
    public abstract unsafe uint scardControl(uint code, byte* sendBuffer, System.UInt16 sendLength, byte* recvBuffer, System.UInt16* pRecvLength);
    public abstract bool verifyTagPresent();
    public abstract bool isValidHandle();
    public virtual void LockReader()
    {
        // Without a reader mutex, as after Cleanup, locking and unlocking are no-ops.
        NamedMutex readerMutex = m_readerNamedMutex;
        if (readerMutex != null)
        {
            readerMutex.Wait();
        }
    }
    public virtual void UnLockReader()
    {
        NamedMutex readerMutex = m_readerNamedMutex;
        if (readerMutex != null)
        {
            readerMutex.Signal();
        }
    }
    public virtual System.String GetName()
    {
        return m_name;
    }
    public virtual System.String GetId()
    {
        return m_id;
    }
    public virtual int getIndex()
    {
        return m_index;
    }
    public virtual void setIndex(int index)
    {
        m_index = index;
    }
    public virtual CSCardCard getCard()
    {
        return m_card;
    }
    public virtual bool beginTransaction()
    {
        // Blocks until the transaction mutex is free; CSCardCard.acquireReader calls this once per
        // acquisition.
        m_transactionNamedMutex.Wait();
        return true;
    }
    public virtual bool endTransaction()
    {
        m_transactionNamedMutex.Signal();
        return true;
    }
    /// <summary>
    /// The clean-up that Dispose calls: the reader's named mutexes are closed.
    /// </summary>
    void Cleanup()
    {
        m_transactionNamedMutex?.Dispose();
        m_hidReaderNamedMutex?.Dispose();
        m_readerNamedMutex?.Dispose();
        m_transactionNamedMutex = null;
        m_hidReaderNamedMutex = null;
        m_readerNamedMutex = null;
    }
    public static System.UInt64 get_elapsed_time()
    {
        // The native tick count is widened to UInt64 for callers.
        return Module1.GetTickCount();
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
