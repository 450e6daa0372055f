using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace SelriLio
{
    /// <summary>
    /// What one advertisement tells of a reader.
    /// </summary>
    public class BTReaderInfo
    {
        public string name;
        public UInt64 macAddress;
        public bool inPairing;
    }

    /// <summary>
    /// The id and key a reader hands out when paired; the key opens the encrypted link.
    /// </summary>
    public class PairingData
    {
        public byte pairingId;
        public byte[] pairingKey;

        public PairingData()
        {
        }

        public PairingData(byte pairingId, byte[] pairingKey)
        {
            this.pairingId = pairingId;
            this.pairingKey = pairingKey;
        }
    }

    /// <summary>
    /// The 16-byte random value a reader gives at each authentication.
    /// </summary>
    public class nonce_t
    {
        private byte[] mValue;

        public nonce_t(byte[] value)
        {
            mValue = value;
        }

        public byte[] ToArray()
        {
            return mValue;
        }
    }

    /// <summary>
    /// One BLE card reader: scanning for advertisements, the serial GATT link, pairing, the
    /// encrypted session and the card behind it. A command is one write and its reply one
    /// notification: [code][payload] out, [status][payload] back, status 0 meaning success.
    /// </summary>
    public class BTReader
    {
        private static readonly Guid SERIAL_SERVICE_UUID = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid RX_CHAR_UUID = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid TX_CHAR_UUID = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        private const byte CMD_PAIR = 0x01;
        private const byte CMD_AUTH = 0x02;
        private const byte CMD_POWER_ON = 0x03;
        private const byte CMD_POWER_OFF = 0x04;
        private const byte CMD_T1 = 0x05;
        private const int COMMAND_TIMEOUT = 5000;

        private BluetoothLEAdvertisementWatcher mWatcher = new BluetoothLEAdvertisementWatcher();
        private BluetoothLEDevice mDevice;
        private SerialChar mSerial;
        private AESCodec mCodec;
        private TAPDU mTapdu;

        public event TypedEventHandler<BTReader, BTReaderInfo> FoundDevice;
        public event TypedEventHandler<BTReader, BluetoothLEAdvertisementWatcher> DeviceScanStopped;

        public BTReader()
        {
            mWatcher.Received += onAdvertisementReceived;
            mWatcher.Stopped += (watcher, args) => DeviceScanStopped?.Invoke(this, watcher);
            mTapdu = new TAPDU(block => command(CMD_T1, block, COMMAND_TIMEOUT));
        }

        public void startWatcher()
        {
            mWatcher.Start();
        }

        public void stopWatcher()
        {
            mWatcher.Stop();
        }

        /// <summary>
        /// The first byte of the manufacturer data is 1 while the reader is in pairing mode.
        /// </summary>
        private void onAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            BTReaderInfo info = new BTReaderInfo();
            info.name = args.Advertisement.LocalName;
            info.macAddress = args.BluetoothAddress;
            info.inPairing = args.Advertisement.ManufacturerData.Count > 0 && args.Advertisement.ManufacturerData[0].Data.ToArray().FirstOrDefault() == 1;
            FoundDevice?.Invoke(this, info);
        }

        /// <summary>
        /// Drops any earlier link, then opens the serial service of the reader at that address.
        /// </summary>
        public void connect(UInt64 address)
        {
            disconnect(0);
            BluetoothLEDevice device = BluetoothLEDevice.FromBluetoothAddressAsync(address).GetAwaiter().GetResult();
            if (device == null)
            {
                throw new IOException(string.Format("reader {0:X12} not found", address));
            }
            GattDeviceServicesResult services = device.GetGattServicesForUuidAsync(SERIAL_SERVICE_UUID).GetAwaiter().GetResult();
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
            {
                device.Dispose();
                throw new IOException(string.Format("reader {0:X12} has no serial service", address));
            }
            GattDeviceService service = services.Services[0];
            SerialChar serial = new SerialChar();
            serial.setTxChar(service.GetCharacteristicsForUuidAsync(TX_CHAR_UUID).GetAwaiter().GetResult().Characteristics[0]);
            serial.setRxChar(service.GetCharacteristicsForUuidAsync(RX_CHAR_UUID).GetAwaiter().GetResult().Characteristics[0]);
            mDevice = device;
            mSerial = serial;
        }

        /// <summary>
        /// Closes the link at once; the link gives nothing to wait for, so timeout is not used.
        /// </summary>
        public void disconnect(int timeout)
        {
            mSerial = null;
            mCodec = null;
            if (mDevice != null)
            {
                mDevice.Dispose();
                mDevice = null;
            }
        }

        public bool isConnected()
        {
            return mSerial != null;
        }

        public bool isAuthenticated()
        {
            return mCodec != null;
        }

        /// <summary>
        /// Sends one command and returns the reply without its status byte; once authenticated,
        /// both go through the session codec.
        /// </summary>
        private byte[] command(byte code, byte[] payload, int timeout)
        {
            ByteBuffer frame = new ByteBuffer();
            frame.PutByte(code);
            frame.Put(payload);
            AESCodec codec = mCodec;
            if (codec != null)
            {
                frame = new ByteBuffer(codec.codec(frame.ToArray()));
            }
            byte[] reply = mSerial.write(frame, GattWriteOption.WriteWithResponse, true, timeout);
            if (codec != null)
            {
                reply = codec.codec(reply);
            }
            if (reply.Length == 0 || reply[0] != 0)
            {
                throw new IOException(string.Format("command {0:x2} refused by the reader (status {1})", code, reply.FirstOrDefault()));
            }
            return reply.Skip(1).ToArray();
        }

        /// <summary>
        /// Only a reader in pairing mode answers: [pairing id][16-byte pairing key].
        /// </summary>
        public PairingData doCustomPair(int timeout)
        {
            ByteBuffer reply = new ByteBuffer(command(CMD_PAIR, new byte[0], timeout));
            byte id = reply.GetByte();
            return new PairingData(id, reply.Get(16));
        }

        /// <summary>
        /// Authenticates with the pairing under the key type and starts the encrypted session with
        /// the reader's nonce. The reader keeps no other session state, so restart is not used.
        /// </summary>
        public void AutoStartAuthenticatedSession(PairingData pairing, api_key_t keyType, bool restart, int timeout)
        {
            mCodec = null;
            byte[] nonce = command(CMD_AUTH, new byte[] { (byte)keyType, pairing.pairingId }, timeout);
            mCodec = new AESCodec(pairing.pairingKey, new nonce_t(nonce));
        }

        /// <summary>
        /// Powers the card and returns its ATR; a new T=1 exchange starts with it. The reader
        /// always powers the card cold and negotiates by itself, so the arguments are not used.
        /// </summary>
        public ATR powerON(bool warm, bool negotiate, int protocol)
        {
            byte[] atr = command(CMD_POWER_ON, new byte[0], COMMAND_TIMEOUT);
            mTapdu.reset();
            return new ATR(atr);
        }

        public void powerOFF()
        {
            command(CMD_POWER_OFF, new byte[0], COMMAND_TIMEOUT);
        }

        public byte[] transmitAPDU(byte[] apdu)
        {
            byte[] response = mTapdu.Send(apdu);
            if (response == null)
            {
                throw new IOException("T=1 exchange failed");
            }
            return response;
        }
    }
}
