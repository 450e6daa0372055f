// Stand-in for the BLE smart-card readers (devices): one simulated reader a line of the readers
// file, answering the reader protocol of shared/design.md over its serial GATT service, with a
// plain card behind it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.Cryptography.Core;

namespace Windows.Devices.Bluetooth
{
    internal sealed class SimulatedReader
    {
        internal static readonly Guid SERIAL_SERVICE_UUID = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        internal static readonly Guid RX_CHAR_UUID = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        internal static readonly Guid TX_CHAR_UUID = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        private const byte STATUS_OK = 0;
        private const byte STATUS_REFUSED = 1;
        private const byte STATUS_WRONG_KEY_TYPE = 2;
        private const int IFS = 92;

        internal string Name;
        internal ulong Address;
        internal bool InPairing;
        internal volatile bool Connected = true;
        private byte mKeyType;
        private CryptographicKey mSecret;
        private byte[] mAtr;

        // Link key stream after AUTH, as AESCodec makes it on the host side.
        private CryptographicKey mLinkKey;
        private byte[] mStream;
        private int mStreamUsed;

        // T=1: the command being chained in, the answer being chained out, the last block sent.
        private readonly List<byte> mCommand = new List<byte>();
        private byte[] mAnswer = new byte[0];
        private int mAnswerSent;
        private byte mNs;
        private byte[] mLastBlock;

        /// <summary>The file named by STUB_BLE_READERS, else readers.conf beside the program; read anew each call.</summary>
        internal static List<SimulatedReader> LoadAll()
        {
            string path = Environment.GetEnvironmentVariable("STUB_BLE_READERS");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, "readers.conf");
            }
            List<SimulatedReader> readers = new List<SimulatedReader>();
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                // name;address;pairing;keytype;secret;atr
                string[] f = line.Split(';');
                SimulatedReader reader = new SimulatedReader
                {
                    Name = f[0],
                    Address = Convert.ToUInt64(f[1], 16),
                    InPairing = f[2] == "1",
                    mKeyType = byte.Parse(f[3]),
                    mAtr = Convert.FromHexString(f[5]),
                };
                reader.mSecret = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesEcb).CreateSymmetricKey(Convert.FromHexString(f[4]).AsBuffer());
                readers.Add(reader);
            }
            return readers;
        }

        /// <summary>One command in, one reply out; after AUTH both go through the link key stream.</summary>
        internal byte[] Process(byte[] command)
        {
            bool encrypted = mLinkKey != null;
            if (encrypted)
            {
                command = codec(command);
            }
            byte[] reply = answer(command);
            return encrypted ? codec(reply) : reply;
        }

        private byte[] answer(byte[] command)
        {
            byte[] payload = command.Skip(1).ToArray();
            switch (command[0])
            {
                case 1:
                    if (!InPairing)
                    {
                        return new byte[] { STATUS_REFUSED };
                    }
                    byte id = (byte)Random.Shared.Next(256);
                    return new byte[] { STATUS_OK, id }.Concat(pairingKey(id)).ToArray();
                case 2:
                    if (payload.Length < 2 || payload[0] != mKeyType)
                    {
                        return new byte[] { STATUS_WRONG_KEY_TYPE };
                    }
                    byte[] nonce = new byte[16];
                    Random.Shared.NextBytes(nonce);
                    mLinkKey = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesEcb).CreateSymmetricKey(pairingKey(payload[1]).AsBuffer());
                    mStream = encrypt(mLinkKey, nonce);
                    mStreamUsed = 0;
                    return new byte[] { STATUS_OK }.Concat(nonce).ToArray();
                case 3 when mLinkKey != null:
                    mCommand.Clear();
                    mAnswer = new byte[0];
                    mAnswerSent = 0;
                    mNs = 0;
                    return new byte[] { STATUS_OK }.Concat(mAtr).ToArray();
                case 4 when mLinkKey != null:
                    return new byte[] { STATUS_OK };
                case 5 when mLinkKey != null:
                    return new byte[] { STATUS_OK }.Concat(t1(payload)).ToArray();
                default:
                    return new byte[] { STATUS_REFUSED };
            }
        }

        private byte[] pairingKey(byte id)
        {
            byte[] block = new byte[16];
            block[0] = id;
            return encrypt(mSecret, block);
        }

        private static byte[] encrypt(CryptographicKey key, byte[] block)
        {
            return CryptographicEngine.Encrypt(key, block.AsBuffer(), null).ToArray();
        }

        private byte[] codec(byte[] data)
        {
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                if (mStreamUsed == mStream.Length)
                {
                    mStream = encrypt(mLinkKey, mStream);
                    mStreamUsed = 0;
                }
                result[i] = (byte)(data[i] ^ mStream[mStreamUsed++]);
            }
            return result;
        }

        /// <summary>
        /// ISO 7816-3 T=1 card side: chained I-blocks are acknowledged with R-blocks, the answer is
        /// chained out in IFS-sized I-blocks, and any other R-block repeats the last block sent.
        /// </summary>
        private byte[] t1(byte[] block)
        {
            // Unlike an ISO 7816-3 T=1 card, this one never checks a block's LRC, and S-blocks
            // (resynch, IFS, abort or WTX requests) get no S-block response: they fall through to
            // repeating the last block sent.
            byte pcb = block[1];
            if ((pcb & 0x80) == 0)
            {
                mCommand.AddRange(block.Skip(3).Take(block[2]));
                if ((pcb & 0x20) != 0)
                {
                    return mLastBlock = frame(0x80 | ((((pcb >> 6) + 1) & 1) << 4), new byte[0]);
                }
                mAnswer = card(mCommand.ToArray());
                mCommand.Clear();
                mAnswerSent = 0;
                return nextAnswerBlock();
            }
            if ((pcb & 0xC0) == 0x80 && ((pcb >> 4) & 1) == mNs && mAnswerSent < mAnswer.Length)
            {
                return nextAnswerBlock();
            }
            return mLastBlock;
        }

        private byte[] nextAnswerBlock()
        {
            // IFS stays fixed at 92 bytes; on an ISO 7816-3 card the information field size can be
            // changed through S(IFS) blocks, which this reader does not handle.
            int length = Math.Min(IFS, mAnswer.Length - mAnswerSent);
            bool more = mAnswerSent + length < mAnswer.Length;
            mLastBlock = frame((mNs << 6) | (more ? 0x20 : 0), mAnswer.Skip(mAnswerSent).Take(length).ToArray());
            mAnswerSent += length;
            mNs ^= 1;
            return mLastBlock;
        }

        private static byte[] frame(int pcb, byte[] information)
        {
            byte[] block = new byte[information.Length + 4];
            block[1] = (byte)pcb;
            block[2] = (byte)information.Length;
            information.CopyTo(block, 3);
            block[block.Length - 1] = block.Take(block.Length - 1).Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b));
            return block;
        }

        /// <summary>The plain card: each APDU's data field (the bytes after Lc) comes back followed by 90 00.</summary>
        private static byte[] card(byte[] apdu)
        {
            if (apdu.Length < 4)
            {
                return new byte[] { 0x67, 0x00 };
            }
            int lc = apdu.Length > 4 ? apdu[4] : 0;
            return apdu.Skip(5).Take(lc).Concat(new byte[] { 0x90, 0x00 }).ToArray();
        }
    }
}
