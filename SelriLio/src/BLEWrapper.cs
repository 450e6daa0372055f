/*
 * Offers a string-based facade over Bluetooth reader scanning and pairing. It takes the shared
 * configuration manager, starts and stops both the manager's scan and a separate in-range watcher,
 * and keeps scanned readers in a concurrent dictionary keyed by name. The manager callback adds
 * found readers, and the watcher's out-of-range report sets an entry to null, so every reader of
 * the dictionary treats a null value as absent. Pairing, listing and removal go through the
 * manager's stored configuration, filtered by the key type in _api_key. That key type starts as
 * the constructor argument and can be changed by set_api_key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Devices.Bluetooth.Advertisement;

namespace SelriLio
{
    public class BLEWrapper
    {
        private BTConfigManager _mgr;
        private api_key_t _api_key = api_key_t.API_EVRODEX;
        /// <summary>
        /// Values may be null: an out-of-range report keeps the key but clears its value.
        /// </summary>
        private ConcurrentDictionary<string, BTReaderInfo> _items = new ConcurrentDictionary<string, BTReaderInfo>();
        private BLEDeviceWatcher _watcher;

        public BLEWrapper(api_key_t api_key)
        {
            _mgr = BTConfigManager.GetIstance();
            _watcher = new BLEDeviceWatcher();
            _watcher.DeviceScanStopped += scannerStopped;
            _api_key = api_key;
        }

        private string convertReaderInfoToString(BTReaderInfo readerInfo)
        {
            // Example: a reader named R1 at address 42 that is in pairing mode gives
            // n:R1|a:42|p:True.
            return String.Format("n:{0}|a:{1}|p:{2}",
                                readerInfo.name, readerInfo.macAddress, readerInfo.inPairing);
        }

        private void deviceDetected(BTConfigManager manager, BTReaderInfo device)
        {
            Logger.Log("Mgr detected: " + convertReaderInfoToString(device));
            Logger.Log("Adding to dictionary");
            // Indexer assignment overwrites any earlier entry with the same name, so repeated
            // detections keep one entry holding the latest info.
            _items[device.name] = device;
        }

        private void deviceIsInRange(BLEDeviceWatcher watcher, string device)
        {
            Logger.Log("In range: " + device);
        }

        private void deviceIsOutRange(BLEDeviceWatcher watcher, string device)
        {
            Logger.Log("Out range: " + device);
            _items[device] = null;
        }

        private void scannerStopped(BLEDeviceWatcher watcher, BluetoothLEAdvertisementWatcher advWatcher)
        {
            Logger.Log("Stopped scanner");
        }

        public void startScanner()
        {
            // Clearing comes before the started check, so calling start while already scanning
            // still empties the list.
            _items.Clear();

            // A second start before stopScanner keeps the handlers already attached, so
            // stopScanner removes them all.
            if (isScannerStarted())
            {
                return;
            }
            _watcher.onInRange += deviceIsInRange;
            _watcher.onOutOfRange += deviceIsOutRange;
            _watcher.start();
            // The manager callback is attached after the watcher starts; stopScanner detaches it
            // using the same method group.
            _mgr.startScan(deviceDetected);
        }

        public void stopScanner()
        {
            _items.Clear();
            _mgr.stopScan(deviceDetected);
            _watcher.onInRange -= deviceIsInRange;
            _watcher.onOutOfRange -= deviceIsOutRange;
            _watcher.stop();
        }

        public bool isScannerStarted()
        {
            return _watcher.isStarted();
        }

        public string[] getPairedDevices()
        {
            return _mgr.ListPairedReaders(_api_key);
        }

        public List<String> getScannedDevices()
        {
            List<String> res = new List<String>();

            // By making a copy we should have a snapshot of the content that wont
            // need any synchronization between the accesses of the container.
            ConcurrentDictionary<string, BTReaderInfo> temp = new ConcurrentDictionary<String, BTReaderInfo>(_items);

            foreach (string key in temp.Keys)
            {
                // Entries marked out of range hold null and are left out of the result.
                if (temp[key] != null)
                {
                    BTReaderInfo info = temp[key];
                    res.Add(convertReaderInfoToString(info));
                }
            }

            return res;
        }

        public bool isDeviceInPairing(string device)
        {
            // False for names never scanned and for names marked out of range.
            return _items.ContainsKey(device) && _items[device] != null && _items[device].inPairing;
        }

        public BLEOpRetTypes pairDevice(string device)
        {
            // A name not scanned, or out of range, is a pairing error; success also requires the
            // name to appear in the reloaded list for this key type.
            BTReaderInfo info;
            if (_items.TryGetValue(device, out info) && info != null && _mgr.pairDevice(info, _api_key))
            {
                Logger.Log(String.Format("successfully paired device: {0}", device));
                // The connection opened for pairing is closed before the stored list is checked.
                _mgr.Disconnect();
                if (_mgr.ListPairedReaders(_api_key).Contains(device))
                {
                    return BLEOpRetTypes.NO_ERR;
                }
            }
            return BLEOpRetTypes.PAIRING_ERROR;

        }

        public BLEOpRetTypes removePairedDevice(string device)
        {
            ConfiguredDevices devices = _mgr.GetConfiguredDevices();
            // Returns NO_ERR whether or not any entry had that name; every entry with the name is
            // removed and the whole file is rewritten.
            devices.Remove(device);
            _mgr.SetConfiguredDevices(devices);
            return BLEOpRetTypes.NO_ERR;
        }

        public BLEOpRetTypes resetPairedList()
        {
            ConfiguredDevices devices = _mgr.GetConfiguredDevices();

            // The loop runs over an array copy, so removing from devices inside it does not
            // disturb the iteration.
            foreach (var device in devices.GetConfiguredDevices())
            {
                Logger.Log("Remove Device:" + device.GetName());
                devices.Remove(device.GetName());
            }
            _mgr.SetConfiguredDevices(devices);
            return BLEOpRetTypes.NO_ERR;
        }

        public BLEOpRetTypes set_api_key(string api_key)
        {
            int api_id;
            // Only "0" and "1" are accepted. Anything else, such as "2" or "abc", returns
            // WRONG_API_KEY and leaves the key type unchanged.
            if (!Int32.TryParse(api_key, out api_id))
            {
                return BLEOpRetTypes.WRONG_API_KEY;
            }
            if(api_id == 1)
            {
                _api_key = api_key_t.API_RENRERIA;
            }else if (api_id == 0)
            {
                _api_key = api_key_t.API_EVRODEX;
            }
            else
            {
                return BLEOpRetTypes.WRONG_API_KEY;
            }
            return BLEOpRetTypes.NO_ERR;
        }
    }
}
