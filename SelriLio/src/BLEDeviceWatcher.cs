/*
 * Tracks which readers are within range by the local name they advertise. The advertisement
 * watcher's Received callback stamps each name with the time it was heard, and a timer sweeps
 * those stamps every RANGE_CHECK_PERIOD ms. The first advertisement of a name raises onInRange,
 * and a name silent for more than OUT_OF_RANGE_TIMEOUT ms is removed and raises onOutOfRange.
 * mLastSeen also serves as the lock for both the map and mRangeTimer, and both events are raised
 * after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Foundation;
using Windows.Devices.Bluetooth.Advertisement;

namespace SelriLio
{
    /// <summary>
    /// Tells when a reader comes into range (its first advertisement) and when it goes out of range
    /// (no advertisement for OUT_OF_RANGE_TIMEOUT ms).
    /// </summary>
    public class BLEDeviceWatcher
    {
        private const int OUT_OF_RANGE_TIMEOUT = 3000;
        private const int RANGE_CHECK_PERIOD = 500;
        /// <summary>
        /// One shared instance, created by the first GetInstance call.
        /// </summary>
        private static BLEDeviceWatcher mInstance;

        private BluetoothLEAdvertisementWatcher mWatcher = new BluetoothLEAdvertisementWatcher();
        /// <summary>
        /// Keyed by advertised local name, so two devices with the same name share one entry and
        /// one pair of events.
        /// </summary>
        private Dictionary<string, DateTime> mLastSeen = new Dictionary<string, DateTime>();
        private Timer mRangeTimer;

        public event TypedEventHandler<BLEDeviceWatcher, string> onInRange;
        public event TypedEventHandler<BLEDeviceWatcher, string> onOutOfRange;
        public event TypedEventHandler<BLEDeviceWatcher, BluetoothLEAdvertisementWatcher> DeviceScanStopped;

        public BLEDeviceWatcher()
        {
            mWatcher.Received += onAdvertisementReceived;
            mWatcher.Stopped += (watcher, args) => DeviceScanStopped?.Invoke(this, watcher);
        }

        public static BLEDeviceWatcher GetInstance()
        {
            if (mInstance == null)
            {
                mInstance = new BLEDeviceWatcher();
            }
            return mInstance;
        }

        public void start()
        {
            mWatcher.Start();
            // Taken because stop disposes and clears the timer under the same lock; calling start
            // twice still leaves a single timer.
            lock (mLastSeen)
            {
                if (mRangeTimer == null)
                {
                    mRangeTimer = new Timer(checkRange, null, RANGE_CHECK_PERIOD, RANGE_CHECK_PERIOD);
                }
            }
        }

        /// <summary>
        /// Forgets every reader seen, so the next start reports them in range again.
        /// </summary>
        public void stop()
        {
            lock (mLastSeen)
            {
                mRangeTimer?.Dispose();
                mRangeTimer = null;
                mLastSeen.Clear();
            }
            mWatcher.Stop();
        }

        public bool isStarted()
        {
            return mWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Started;
        }

        private void onAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            string name = args.Advertisement.LocalName;
            bool isNew;
            lock (mLastSeen)
            {
                // The check and the stamp happen under one lock, so when two advertisements of a
                // name arrive together only one of them is reported as new.
                isNew = !mLastSeen.ContainsKey(name);
                mLastSeen[name] = DateTime.Now;
            }
            if (isNew)
            {
                // Raised outside the lock so a slow handler does not hold up other advertisements
                // or the sweep.
                onInRange?.Invoke(this, name);
            }
        }

        private void checkRange(object state)
        {
            // Names are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            List<string> gone = new List<string>();
            lock (mLastSeen)
            {
                foreach (KeyValuePair<string, DateTime> seen in mLastSeen)
                {
                    // A reader last heard at 10.0 s is kept at 13.0 s, since 3000 is not greater
                    // than 3000. It is dropped by the next sweep, so onOutOfRange comes 3 to 3.5 s
                    // after the last advertisement.
                    if ((DateTime.Now - seen.Value).TotalMilliseconds > OUT_OF_RANGE_TIMEOUT)
                    {
                        gone.Add(seen.Key);
                    }
                }
                foreach (string name in gone)
                {
                    mLastSeen.Remove(name);
                }
            }
            foreach (string name in gone)
            {
                onOutOfRange?.Invoke(this, name);
            }
        }
    }
}
