using System;
using SelriLio;

/// <summary>
/// BLEReader's card half: the reader is one paired BLE reader, its card the one behind it. The
/// card counts as present while the link is up.
/// </summary>
partial class BLEReader
{
    private const uint SCARD_S_SUCCESS = 0u;
    private const uint SCARD_E_INSUFFICIENT_BUFFER = 0x80100008u;

    // Card states that getCurrentStatus gives.
    private const uint SCARD_ABSENT = 1u;
    private const uint SCARD_PRESENT = 2u;
    private const uint SCARD_POWERED = 4u;

    // Reader states that getStatus gives in dwEventState.
    private const uint SCARD_STATE_CHANGED = 0x2u;
    private const uint SCARD_STATE_EMPTY = 0x10u;
    private const uint SCARD_STATE_PRESENT = 0x20u;
    private const uint SCARD_STATE_INUSE = 0x100u;

    // SCARD_READERSTATE in the 64-bit layout: szReader, pvUserData, dwCurrentState,
    // dwEventState, cbAtr, rgbAtr[36].
    private const int READERSTATE_CURRENT_STATE = 16;
    private const int READERSTATE_EVENT_STATE = 20;
    private const int READERSTATE_ATR_LENGTH = 24;
    private const int READERSTATE_ATR = 28;
    private const int READERSTATE_ATR_MAX = 36;

    /// <summary>
    /// How often the idle timer looks at the last card activity, in ms.
    /// </summary>
    private const int TIMER_PERIOD = 250;

    public unsafe BLEReader(string name)
    {
        m_Mgr = BTConfigManager.GetIstance();
        m_id = name;
        m_name = name;
        api_authorization_key = CSCardContext.api_key_type;
        m_atr = new ATR(m_Mgr.getATR(name));
        autoDisconnectTimeout = defaultAutoDisconnectTimeout;
        m_transactionNamedMutex = newNamedMutex("evrodex.transaction." + name);
        m_readerNamedMutex = newNamedMutex("evrodex.reader." + name);
    }

    private static unsafe NamedMutex newNamedMutex(string name)
    {
        sbyte* nativeName = Module1.StringToCharPtr(name);
        NamedMutex mutex = new NamedMutex(nativeName);
        Module1.free(nativeName);
        return mutex;
    }

    /// <summary>
    /// Stamps the start of the idle period, then checks it every TIMER_PERIOD ms.
    /// </summary>
    protected void startTimer()
    {
        lock (this)
        {
            mLastActivityOnCard = DateTime.Now;
            if (mTimer == null)
            {
                mTimer = new System.Threading.Timer(onTimer, null, TIMER_PERIOD, TIMER_PERIOD);
            }
        }
    }

    protected void stopTimer()
    {
        lock (this)
        {
            if (mTimer != null)
            {
                mTimer.Dispose();
                mTimer = null;
            }
        }
    }

    /// <summary>
    /// After autoDisconnectTimeout ms with no card activity the card is powered off and the link
    /// dropped; the next startup connects again. Callbacks run one at a time, and one that comes
    /// after stopTimer does nothing. Nothing calls back here, so a failure is only traced.
    /// </summary>
    private void onTimer(object state)
    {
        lock (this)
        {
            DateTime? last = mLastActivityOnCard;
            if (mTimer != null && last != null && (DateTime.Now - (DateTime)last).TotalMilliseconds >= autoDisconnectTimeout)
            {
                stopTimer();
                mLastActivityOnCard = null;
                try
                {
                    unpowerCard(true);
                }
                catch (Exception ex)
                {
                    LoggerClass.log("auto disconnect failed: " + ex.Message);
                }
            }
        }
    }

    public override bool verifyTagPresent()
    {
        return m_btReader != null && m_btReader.isConnected();
    }

    private bool isPowered()
    {
        return verifyTagPresent() && m_card != null && m_card.poweredUp;
    }

    /// <summary>
    /// bForce makes no difference: the state is always read anew.
    /// </summary>
    public override unsafe bool getCurrentStatus(uint* dwState, bool bForce)
    {
        m_dwLastState = isPowered() ? SCARD_POWERED : (verifyTagPresent() ? SCARD_PRESENT : SCARD_ABSENT);
        m_valid_last_check = get_elapsed_time();
        *dwState = m_dwLastState;
        return true;
    }

    public override unsafe bool getStatus(SCARD_READERSTATEW* state)
    {
        return getStatus((byte*)state);
    }

    public override unsafe bool getStatus(SCARD_READERSTATEA* state)
    {
        return getStatus((byte*)state);
    }

    /// <summary>
    /// Fills dwEventState (CHANGED when it differs from dwCurrentState) and, with a card present,
    /// the ATR.
    /// </summary>
    private unsafe bool getStatus(byte* state)
    {
        uint eventState = SCARD_STATE_EMPTY;
        uint atrLength = 0;
        if (verifyTagPresent())
        {
            eventState = SCARD_STATE_PRESENT | (isPowered() ? SCARD_STATE_INUSE : 0u);
            atrLength = (uint)Math.Min(m_atr.mAtr.Length, READERSTATE_ATR_MAX);
            for (int i = 0; i < atrLength; i++)
            {
                state[READERSTATE_ATR + i] = m_atr.mAtr[i];
            }
        }
        if ((*(uint*)(state + READERSTATE_CURRENT_STATE) & ~SCARD_STATE_CHANGED) != eventState)
        {
            eventState |= SCARD_STATE_CHANGED;
        }
        *(uint*)(state + READERSTATE_EVENT_STATE) = eventState;
        *(uint*)(state + READERSTATE_ATR_LENGTH) = atrLength;
        return true;
    }

    public override bool powerCard()
    {
        clearTimeout();
        ATR atr = m_Mgr.PowerOn();
        if (atr == null)
        {
            return false;
        }
        m_atr = atr;
        m_card.updateAtr(atr);
        m_card.present = true;
        m_card.poweredUp = true;
        return true;
    }

    /// <summary>
    /// With bFullDisconnect the link is dropped as well.
    /// </summary>
    public override bool unpowerCard(bool bFullDisconnect)
    {
        if (m_btReader != null && m_btReader.isConnected())
        {
            m_Mgr.PowerOff();
            if (bFullDisconnect)
            {
                m_btReader.disconnect(1000);
            }
        }
        if (m_card != null)
        {
            m_card.poweredUp = false;
        }
        return true;
    }

    /// <summary>
    /// On input *pRecvLength is the size of recvBuffer; on output the answer's length, which is
    /// also set when the buffer is too small for it.
    /// </summary>
    public override unsafe uint transmitCard(uint activeProtocol, byte* sendBuffer, System.UInt16 sendLength, byte* recvBuffer, System.UInt16* pRecvLength, System.UInt16 expectedRecvLength)
    {
        clearTimeout();
        byte[] apdu = new byte[sendLength];
        for (int i = 0; i < sendLength; i++)
        {
            apdu[i] = sendBuffer[i];
        }
        byte[] answer = m_Mgr.sendAPDU(apdu);
        clearTimeout();
        if (answer.Length > *pRecvLength)
        {
            *pRecvLength = (System.UInt16)answer.Length;
            return SCARD_E_INSUFFICIENT_BUFFER;
        }
        for (int i = 0; i < answer.Length; i++)
        {
            recvBuffer[i] = answer[i];
        }
        *pRecvLength = (System.UInt16)answer.Length;
        return SCARD_S_SUCCESS;
    }

    /// <summary>
    /// The clean-up that Dispose calls: a started reader is shut down.
    /// </summary>
    private void Cleanup()
    {
        stopTimer();
        if (m_startedUp)
        {
            shutdown();
        }
    }
}
