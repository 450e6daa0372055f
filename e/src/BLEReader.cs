/*
 * Drives one paired Bluetooth LE card reader through the CSCardReader contract. startup connects
 * through the configuration manager with the stored id and API key only when there is no live
 * connection, then wraps the ATR in a new CSCardCard. shutdown stops the timer, powers the card
 * off and disconnects. Reset and negotiation are built from unpowerCard and powerCard, and
 * scardControl rejects every control code.
 */
using System;
using SelriLio;

partial class BLEReader : CSCardReader
{
    /// <summary>
    /// Standard PC/SC status code, returned by scardControl whatever code it is given.
    /// </summary>
    private const uint SCARD_E_UNSUPPORTED_FEATURE = 0x80100022u;

    protected api_key_t api_authorization_key;
    protected int m_defaultTimeout;
    protected uint m_dwLastState;
    protected ulong m_valid_last_check;

    protected BTConfigManager m_Mgr;
    protected BTReader m_btReader;

    protected ConfiguredDevice m_configuredDevice;
    protected ATR m_atr;

    protected int autoDisconnectTimeout;

    protected DateTime? mLastActivityOnCard;
    protected System.Threading.Timer mTimer;


    protected void clearTimeout()
    {
        if (this.mTimer != null)
        {
            // Activity is stamped only while a timer object exists; when mTimer is null, the
            // last-activity time stays as it was.
            mLastActivityOnCard = DateTime.Now;
        }
    }

    public override bool isValidHandle()
    {
        return m_btReader.isConnected();
    }

    public override bool startup()
    {
        BTReader reader = m_btReader;
        bool alreadyConnected = m_startedUp && reader != null && reader.isConnected();
        // A repeated startup on a live connection keeps that connection, and only m_card is
        // replaced below.
        if (!alreadyConnected)
        {
            m_btReader = m_Mgr.connectToPairedDevice(m_id, api_authorization_key);
            clearTimeout();
            startTimer();
        }
        m_card = new CSCardCard(this, m_atr);
        m_startedUp = true;
        return true;
    }

    public override bool shutdown()
    {
        stopTimer();
        // A null value means no activity is recorded.
        mLastActivityOnCard = null;
        // Power-off and disconnect are sent only while connected, but m_startedUp is cleared in
        // either case.
        if (m_btReader.isConnected())
        {
            m_btReader.powerOFF();
            m_btReader.disconnect(1000);
        }
        m_startedUp = false;
        return true;
    }

    public override bool resetCard()
    {
        unpowerCard(false);
        return powerCard();
    }

    public override bool negotiateCard()
    {
        // Only an unpowered card is power-cycled, and the method reports true whatever powerCard
        // returns.
        if ((m_card.poweredUp == false))
        {
            unpowerCard(false);
            powerCard();
        }
        return true;
    }

    public override unsafe uint scardControl(uint code, byte* sendBuffer, System.UInt16 sendLength, byte* recvBuffer, System.UInt16* pRecvLength)
    {
        return SCARD_E_UNSUPPORTED_FEATURE;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The try/finally makes base.Dispose(true) run even when Cleanup throws.
            try
            {
                Cleanup();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }
}
