using System;

namespace SelriLio
{
    /// <summary>
    /// A card's answer to reset, as the reader gives it or as BTReader.conf keeps it in hex.
    /// </summary>
    public class ATR
    {
        /// <summary>
        /// TA1 when T0 announces none: Fi 372, Di 1.
        /// </summary>
        private const byte DEFAULT_TA1 = 0x11;

        public byte[] mAtr;
        public byte scTA1;

        public ATR(byte[] atr)
        {
            mAtr = atr;
            // T0 (the second byte) announces TA1 with bit 5.
            scTA1 = (atr.Length > 2 && (atr[1] & 0x10) != 0) ? atr[2] : DEFAULT_TA1;
        }

        public ATR(string hexAtr) : this(hexAtr.StringToByteArray())
        {
        }

        public override string ToString()
        {
            return BitConverter.ToString(mAtr).Replace('-', ' ');
        }

        public string ToRawString()
        {
            return mAtr.ByteArrayToString();
        }
    }
}
