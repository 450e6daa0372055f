/*
 * Holds a reader's mutex for the life of a using block: the constructor calls LockReader and
 * Dispose calls UnLockReader, and both steps are skipped for a null reader.
 */
using System;

class CSCardReaderLocker : System.IDisposable
{
    public CSCardReader m_r;
    public CSCardReaderLocker(CSCardReader r)
    {
        m_r = r;
        if (r != null)
        {
            r.LockReader();
        }
    }
    void Unlock()
    {
        CSCardReader reader = m_r;
        if (reader != null)
        {
            reader.UnLockReader();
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
