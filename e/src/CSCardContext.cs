/*
 * Gives each caller a context over one process-wide list of Bluetooth readers. Each new context
 * takes the next id under the static section and adds any newly paired reader to s_readers, which
 * all contexts share. Each context keeps its own enumeration cursor, cancel flag, mutex and list
 * of native memory blocks, and Dispose frees those blocks. CSCardContextLocker holds a context's
 * mutex for the span of a using block.
 */
using System;
using System.Collections.Generic;
using SelriLio;

class CSCardContext : System.IDisposable
{
    private CCriticalSection m_critSect;
    static System.UInt32 next_id;
    private int m_current_reader;
    private int lastReaderIndex;
    private bool m_cancelled;
    private bool m_valid;
    private uint m_id;
    static BTConfigManager m_Mgr = BTConfigManager.GetIstance();

    public static api_key_t api_key_type;
    public static BLEDeviceWatcher m_watcher = BLEDeviceWatcher.GetInstance();

    public static List<CSCardContext> s_contexts = new System.Collections.Generic.List<CSCardContext>(100);
    public static List<CSCardCard> s_cards = new System.Collections.Generic.List<CSCardCard>(100);
    public static List<CSCardReader> s_readers = new System.Collections.Generic.List<CSCardReader>(100);
    public System.Collections.Generic.List<CScardMemory> m_memory;

    public static CCriticalSection s_critSect = new CCriticalSection();
    public CSCardContext()
    {
        s_critSect.Enter();
        // next_id starts at 0, so the first context gets id 1 and the second gets id 2.
        next_id = (next_id + 1u);
        this.m_id = next_id;
        // Each reader paired under api_key_type joins the shared list once.
        foreach (string name in m_Mgr.ListPairedReaders(api_key_type))
        {
            if (!s_readers.Exists(reader => reader.GetId() == name))
            {
                s_readers.Add(new BLEReader(name));
            }
        }
        s_critSect.Leave();
        this.lastReaderIndex = 0;
        this.m_cancelled = false;
        this.m_valid = true;
        this.m_current_reader = 0;
        this.m_memory = new System.Collections.Generic.List<CScardMemory>(10);
        this.m_critSect = new CCriticalSection();
    }
    void Cleanup()
    {
        s_critSect.Enter();
        s_critSect.Leave();
        int index = 0;
        if (index < m_memory.Count)
        {
            do
            {
                // Each non-null block is disposed, which frees its native memory, before the list
                // is emptied.
                CScardMemory memory = m_memory[index];
                if (memory != null)
                {
                    memory.Dispose();
                }
                index = (index + 1);
            } while (index < m_memory.Count);
        }
        m_memory.Clear();
    }
    public virtual void Lock()
    {
        m_critSect.Enter();
    }
    public virtual void UnLock()
    {
        m_critSect.Leave();
    }
    public CSCardReader getFirstReader()
    {
        CSCardReader reader = null;
        if (s_readers.Count > 0)
        {
            s_critSect.Enter();
            reader = s_readers[0];
            // The cursor is set past the returned reader so getNextReader continues at index 1;
            // with an empty list the cursor is left unchanged and null is returned.
            this.m_current_reader = 1;
            s_critSect.Leave();
        }
        return reader;
    }
    public CSCardReader getNextReader()
    {
        CSCardReader reader = null;
        int current = this.m_current_reader;
        // With three readers, getFirstReader gives index 0, getNextReader then gives 1 and 2, and
        // after that null while the cursor stays at 3.
        if (s_readers.Count > current)
        {
            reader = s_readers[current];
            this.m_current_reader = (this.m_current_reader + 1);
        }
        return reader;
    }
    public bool cancel()
    {
        // The flag stays set until resetCancelStatus clears it.
        this.m_cancelled = true;
        return true;
    }

    public void resetCancelStatus()
    {
        m_cancelled = false;
    }


    public uint getId()
    {
        return m_id;
    }

    public bool isValid()
    {
        return m_valid;
    }

    public void invalidate()
    {
        m_valid = false;
    }
    public bool isCancelled()
    {
        return m_cancelled;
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

class CSCardContextLocker : System.IDisposable
{
    private CSCardContext m_c;

    public CSCardContextLocker(CSCardContext c)
    {
        m_c = c;
        // A null context is accepted, and then neither locking nor unlocking does anything.
        if (c != null)
        {
            c.Lock();
        }
    }
    void Unlock()
    {
        CSCardContext context = m_c;
        if (context != null)
        {
            context.UnLock();
        }
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Unlock();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}
