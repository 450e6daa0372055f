/*
 * Models one card held in a reader. The constructor takes a serial id from a static counter, marks
 * the card direct when the ATR is empty, and derives the supported protocols from the ATR.
 * acquireReader and releaseReader wrap the parent reader's beginTransaction and endTransaction
 * behind an acquired flag, so a card holds the reader's transaction at most once. Dispose releases
 * it if it is held.
 */
using System;
using SelriLio;

partial class CSCardCard : System.IDisposable
{
	/// <summary>
	/// Shared counter for card ids; the first card constructed gets id 1.
	/// </summary>
	protected static uint next_id=1u;
	public const uint SCARD_PROTOCOL_T0 = 1u;
	public const uint SCARD_PROTOCOL_T1 = 2u;
	protected ATR _atr;
	protected CSCardReader m_parentReader;
	protected uint m_supportedProtocols;
    protected bool m_readerAcquired;
    protected bool m_valid;
    protected uint m_id;

    public bool direct;
    public bool poweredUp;
    public bool present;
    public bool ppsDone;
    public uint activeProtocol;
    public CSCardContext pParentCtx;
    public CSCardCard(CSCardReader parent, ATR atr)
    {
        m_parentReader = parent;
        m_supportedProtocols = 0u;
        m_readerAcquired = false;
        m_valid = true;
        m_id = 0u;
        direct = false;
        poweredUp = false;
        present = false;
        ppsDone = false;
        activeProtocol = 0u;
        pParentCtx = null;
        m_id = next_id;
        next_id = (next_id + 1u);
        this._atr = atr;
        direct = atr.mAtr.Length == 0;
        calcFromAtr();
    }
    void Cleanup()
    {
        releaseReader();
    }
    /// <summary>
    /// T0 and each TDi announce the interface bytes that follow (bits 5 to 8: TA, TB, TC, TD);
    /// the low nibble of each TDi names a protocol. An ATR without TD1 offers T=0 alone.
    /// </summary>
    protected void calcFromAtr()
    {
        byte[] atr = _atr.mAtr;
        uint protocols = 0u;
        int i = 1;
        // Example: T0 = 0x90 sets the TD bit and the TA bit, so i = 1 + 1 + 1 = 3 lands on TD1.
        // TD1 = 0x81 adds T=1, and since it announces no TA2 to TC2, the next step reaches TD2 at
        // index 4. An ATR shorter than two bytes skips the loop.
        while (i < atr.Length && (atr[i] & 0x80) != 0)
        {
            i = i + 1 + System.Numerics.BitOperations.PopCount((uint)(atr[i] & 0x70));
            // Stops on a truncated ATR whose announced interface bytes run past its end.
            if (i >= atr.Length)
            {
                break;
            }
            int protocol = atr[i] & 0x0F;
            // Protocol numbers other than 0 and 1 are ignored; if only such numbers appear, the
            // fallback below still yields T=0.
            if (protocol == 0)
            {
                protocols |= SCARD_PROTOCOL_T0;
            }
            else if (protocol == 1)
            {
                protocols |= SCARD_PROTOCOL_T1;
            }
        }
        m_supportedProtocols = (protocols == 0u) ? SCARD_PROTOCOL_T0 : protocols;
    }
    public virtual CSCardCard dupCard()
    {
        CSCardCard copy = new CSCardCard(m_parentReader, _atr);
        copy.activeProtocol = activeProtocol;
        copy.poweredUp = poweredUp;
        copy.present = present;
        copy.m_readerAcquired = false;
        // The constructor already took an id, so each duplicate advances next_id by two. ppsDone
        // starts false in the copy, and the reader transaction is not carried over.
        copy.m_id = next_id;
        next_id = (next_id + 1u);
        copy.pParentCtx = pParentCtx;
        return copy;
    }
    public virtual bool updateAtr(ATR atr)
    {
        this._atr = atr;
        calcFromAtr();
        return true;
    }

    public virtual byte getAtrTA1()
    {
        return this._atr.scTA1;
    }

    public virtual uint getAtrLen()
    {
        return (uint)this._atr.mAtr.Length;
    }

    public virtual CSCardReader getReader()
    {
        return m_parentReader;
    }
    public virtual uint getSupportedProtocols()
    {
        return m_supportedProtocols;
    }
    public virtual unsafe bool acquireReader(bool* alreadyAcquired)
    {
	    if (m_readerAcquired==false)
	    {
		    // Blocks on the reader's transaction mutex. A second call while acquired returns at
		    // once with *alreadyAcquired true, and the method returns true in both cases.
		    m_parentReader.beginTransaction();
		    m_readerAcquired = true;
		    *alreadyAcquired = false;
	    }
	    else
	    {
		    *alreadyAcquired = true;
	    }

	    return m_readerAcquired;
    }
    public virtual bool releaseReader()
    {
	    if (m_readerAcquired==true)
	    {
		    // The flag is cleared before endTransaction runs. The result is true once nothing is
		    // held, including when nothing was held to begin with.
		    m_readerAcquired = false;
		    m_parentReader.endTransaction();
	    }
	    return m_readerAcquired==false;
    }

    public virtual bool isReaderAcquired()
    {
        return m_readerAcquired;
    }

    public virtual uint getId()
    {
	    return this.m_id;
    }

    public virtual void invalidate()
    {
        this.m_valid = false;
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
