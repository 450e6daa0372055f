/*
 * Turns a pair of Bluetooth LE GATT characteristics into a blocking request and reply channel:
 * commands are written to the characteristic given to setRxChar, and replies arrive as
 * notifications on the one given to setTxChar. setTxChar enables notifications and hooks the
 * handler. The handler stores each reply and signals an event that write waits on. The last reply
 * and that event are the state shared between the handler and write. The hex helpers turn byte
 * arrays into lowercase hex strings for logging, and back.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace SelriLio
{
    class SerialChar
    {
        private GattCharacteristic mTXChar;
        private GattCharacteristic mRXChar;
        private byte[] mLastTxCharValue;
        /// <summary>
        /// Auto-reset, so each Set releases a single WaitOne and the event closes again without a
        /// separate Reset.
        /// </summary>
        private AutoResetEvent mEventTxCharChanged = new AutoResetEvent(false);

        public SerialChar()
        {
        }

        public void setTxChar(GattCharacteristic mChar)
        {
            mTXChar = mChar;
            GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
            var cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
            // The descriptor write is awaited on a thread pool thread and Wait blocks the caller,
            // so the status check below sees the finished result.
            Task.Run(async () =>
            {
                status = await mTXChar.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
            }).Wait();

            // Replies are only received if notifications were enabled; a failure is reported here.
            if (status == GattCommunicationStatus.Success)
            {
                mTXChar.ValueChanged += TxCharValueChanged;
            }
            else
            {
                throw new System.IO.IOException($"Notification setup error {status}");
            }
        }

        public void setRxChar(GattCharacteristic mChar)
        {
            mRXChar = mChar;
        }

        private byte[] GattCharacteristicToArray(Windows.Storage.Streams.IBuffer b)
        {
            CryptographicBuffer.CopyToByteArray(b, out byte[] arr);
            return arr;
        }

        /// <summary>
        /// The reply is stored before the event is set, so the waiting write reads this reply and
        /// not an older one.
        /// </summary>
        private void TxCharValueChanged(GattCharacteristic c, GattValueChangedEventArgs v)
        {
            var data = GattCharacteristicToArray(v.CharacteristicValue);
            Logger.Log($"{data.ByteArrayToString()}");
            mLastTxCharValue = data;
            mEventTxCharChanged.Set();
        }

        public byte[] write(ByteBuffer value, GattWriteOption option, bool waitResponse, int timeout)
        {
            GattWriteResult result = null;
            if (waitResponse)
            {
                // Clearing the stored reply before writing means a null afterwards can only mean
                // no notification came in time.
                mLastTxCharValue = null;
                mEventTxCharChanged.Reset();
            }
            // The write and the wait both run inside one pool task that the caller blocks on, so
            // write returns only after the reply or the timeout.
            Task.Run(async () =>
            {
                result = await mRXChar.WriteValueWithResultAsync(value.ToArray().AsBuffer(), option);
                Logger.Log($"WriteValueWithResultAsync result={result.Status}, protoError={result.ProtocolError}");
                if (result.Status == GattCommunicationStatus.Success && waitResponse)
                {
                    Logger.Log($"waiting {timeout}ms");
                    // With a timeout of 500 and no notification, WaitOne returns false after 500
                    // ms, the stored reply stays null, and the check below throws the timeout
                    // error.
                    if (mEventTxCharChanged.WaitOne(timeout))
                    {
                        Logger.Log($"response: {mLastTxCharValue.ByteArrayToString()}");
                    }
                }
            }).Wait();

            if (((waitResponse) && (mLastTxCharValue == null)) || (result != null && result.Status != GattCommunicationStatus.Success))
            {
                // A failed write, with or without waitResponse, is reported as a protocol error;
                // otherwise the missing reply is taken to be a timeout.
                if (result != null && result.Status != GattCommunicationStatus.Success)
                {
                    Logger.Log($"Protocol Error {result.ProtocolError}");
                    throw new System.IO.IOException($"Protocol Error {result.ProtocolError}");
                }

                Logger.Log($"timeout error");
                throw new System.IO.IOException($"timeout error");
            }

            // Without waitResponse a successful write returns whatever reply was stored last, which
            // may be null or belong to an earlier command.
            return mLastTxCharValue;
        }

    }

    public static class TypeExtensions
    {
        public static string ByteArrayToString(this byte[] ba)
        {
            // Each byte becomes two lowercase hex digits, so the capacity is exact: {0x0A, 0xFF}
            // gives "0aff".
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        public static byte[] StringToByteArray(this string hex)
        {
            // Takes every even index and parses the two characters there in base 16: "0aff" gives
            // {0x0A, 0xFF}. With an odd length, the last Substring runs past the end and throws.
            return Enumerable.Range(0, hex.Length)
             .Where(x => x % 2 == 0)
             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
             .ToArray();
        }
    }

    public enum BLEOpRetTypes
    {
        NO_ERR,                     // operation successfully done
        OPERATION_NOT_RECOGNIZED,   // operation code not recognized (wrong device)
        PAIRING_ERROR,
        TIMEOUT_ERR,                // timeout hit during the transaction
        BLE_SCANNER_NOT_STARTED,    // The internal library function doesn't start a BLE scanner
        WRONG_API_KEY               // key used for encryption/decryption is not the correct one
    }

    public enum api_key_t
    {
        API_EVRODEX = 0,
        API_RENRERIA = 1
    }
}
