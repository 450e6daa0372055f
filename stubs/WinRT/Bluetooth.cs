// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth and its
// Advertisement and GenericAttributeProfile namespaces): only the members that SelriLio calls.
// The radio behind it is simulated: the readers come from the readers file (SimulatedReader.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth.Advertisement
{
    /// <summary>
    /// The Windows Runtime enum also has Stopping (2) and Aborted (4); this stub has neither, so
    /// callers never see a watcher that is stopping or one that the radio aborted.
    /// </summary>
    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopped = 3,
    }

    public sealed class BluetoothLEManufacturerData
    {
        public IBuffer Data { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    /// <summary>
    /// While started, every reader of the readers file advertises once per round, a few rounds a
    /// second, on the watcher's own background thread.
    /// </summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private const int ADVERTISING_INTERVAL = 250;
        private volatile object mRun;

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            lock (this)
            {
                if (mRun == null)
                {
                    Status = BluetoothLEAdvertisementWatcherStatus.Started;
                    object run = mRun = new object();
                    new Thread(() => advertise(run)) { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// Here Status goes straight to Stopped, and the Stopped event is raised on the caller's
        /// thread before Stop returns; the Windows Runtime watcher passes through Stopping and
        /// raises Stopped once scanning has ended.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                mRun = null;
                Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
                Monitor.PulseAll(this);
            }
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
        }

        /// <summary>One run a Start, until the Stop that ends it.</summary>
        private void advertise(object run)
        {
            while (mRun == run)
            {
                foreach (SimulatedReader reader in SimulatedReader.LoadAll())
                {
                    BluetoothLEAdvertisement advertisement = new BluetoothLEAdvertisement { LocalName = reader.Name };
                    advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData { Data = new byte[] { (byte)(reader.InPairing ? 1 : 0) }.AsBuffer() });
                    if (mRun == run)
                    {
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = reader.Address, Advertisement = advertisement });
                    }
                }
                lock (this)
                {
                    if (mRun == run)
                    {
                        Monitor.Wait(this, ADVERTISING_INTERVAL);
                    }
                }
            }
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    /// <summary>A connection to one simulated reader; Dispose drops the link.</summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly GattDeviceService mService;

        private BluetoothLEDevice(SimulatedReader reader)
        {
            mService = new GattDeviceService(reader);
        }

        /// <summary>Gives null when no reader of the readers file has that address.</summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            SimulatedReader reader = SimulatedReader.LoadAll().Find(r => r.Address == bluetoothAddress);
            return Task.FromResult(reader == null ? null : new BluetoothLEDevice(reader));
        }

        /// <summary>
        /// This stub always reports Success with no radio traffic; the Windows Runtime call can
        /// report Unreachable when the device cannot be reached.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            List<GattDeviceService> services = new List<GattDeviceService>();
            if (serviceUuid == SimulatedReader.SERIAL_SERVICE_UUID)
            {
                services.Add(mService);
            }
            return Task.FromResult(new GattDeviceServicesResult { Status = GattCommunicationStatus.Success, Services = services });
        }

        public void Dispose()
        {
            mService.mReader.Connected = false;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// The Windows Runtime enum also has ProtocolError and AccessDenied, which this stub never
    /// gives.
    /// </summary>
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1,
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
    }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public sealed class GattCharacteristicsResult
    {
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattWriteResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public byte? ProtocolError { get; internal set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    /// <summary>The reader's serial service: the host writes commands to RX, replies come as TX notifications.</summary>
    public sealed class GattDeviceService
    {
        internal readonly SimulatedReader mReader;
        private readonly GattCharacteristic mTx;
        private readonly GattCharacteristic mRx;

        internal GattDeviceService(SimulatedReader reader)
        {
            mReader = reader;
            mTx = new GattCharacteristic(reader, null);
            mRx = new GattCharacteristic(reader, mTx);
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            List<GattCharacteristic> characteristics = new List<GattCharacteristic>();
            if (characteristicUuid == SimulatedReader.TX_CHAR_UUID)
            {
                characteristics.Add(mTx);
            }
            else if (characteristicUuid == SimulatedReader.RX_CHAR_UUID)
            {
                characteristics.Add(mRx);
            }
            return Task.FromResult(new GattCharacteristicsResult { Characteristics = characteristics });
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly SimulatedReader mReader;
        private readonly GattCharacteristic mNotifiedChar;
        private bool mNotifying;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>notifiedChar is null for TX; RX passes each write to the reader and notifies its reply on TX.</summary>
        internal GattCharacteristic(SimulatedReader reader, GattCharacteristic notifiedChar)
        {
            mReader = reader;
            mNotifiedChar = notifiedChar;
        }

        /// <summary>
        /// Only a local flag is set and Success is always returned; the Windows Runtime writes the
        /// descriptor to the device, and that write can fail.
        /// </summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            mNotifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>The reader answers before the write completes, as one notification on TX.</summary>
        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
        {
            // writeOption is ignored here; the Windows Runtime also offers WriteWithoutResponse,
            // which this stub's enum lacks.
            if (mNotifiedChar == null || !mReader.Connected)
            {
                return Task.FromResult(new GattWriteResult { Status = GattCommunicationStatus.Unreachable });
            }
            mNotifiedChar.notify(mReader.Process(value.ToArray()));
            return Task.FromResult(new GattWriteResult { Status = GattCommunicationStatus.Success });
        }

        private void notify(byte[] value)
        {
            if (mNotifying)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = value.AsBuffer() });
            }
        }
    }
}
