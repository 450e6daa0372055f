/*
 * Owns the single BTReader and the on-disk list of paired readers, and is shared through a lazily
 * created singleton. Construction makes sure the application-data folder, its ddna subfolder and
 * an empty BTReader.conf exist. Every read and write of paired devices goes back to that file
 * through ConfiguredDevices. Scanning passes reader discoveries through a name and MAC filter to
 * the subscribed callbacks, and forwards the reader's scan-stopped event unchanged. Pairing,
 * connecting to a stored reader, card power and APDU calls all act on the one reader, and whether
 * an ATR is held marks whether the card counts as powered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Devices.Bluetooth.Advertisement;
using System.IO;

namespace SelriLio
{
    public class BTConfigManager
    {
        private const int CONNECTION_TIMEOUT = 10000;
        private const string B4I_APPDATA_DIR = "evrodex";
        private const string BTCFGMGR_DIR = "ddna";
        private const string BTCFGMGR_CONF_FILE = "BTReader.conf";
        private BTReader mReader;
        /// <summary>
        /// Set by PowerOn and by pairing, cleared by PowerOff and at the end of pairing; isPowerON
        /// reports only whether it is non-null.
        /// </summary>
        private ATR mAtr;
        private static BTConfigManager mConfigMan;
        private string configFile;
        /// <summary>
        /// Subscribers are added by startScan; FoundDevice raises this only for readers that pass
        /// the current filters.
        /// </summary>
        private event TypedEventHandler<BTConfigManager, BTReaderInfo> FoundDeviceCallback;
        public event TypedEventHandler<BTReader, BluetoothLEAdvertisementWatcher> DeviceScanStopped;

        /// <summary>
        /// Set by each startScan call: a null name means no filtering, and a MAC of 0 means any
        /// address.
        /// </summary>
        private string mNameFilter;
        private UInt64 mMacAddressFilter;

        private BTConfigManager()
        {
            mReader = new BTReader();
            // The reader is created once and its events stay wired for the life of the singleton.
            mReader.FoundDevice += this.FoundDevice;
            mReader.DeviceScanStopped += this.onDeviceScanStopped;

            // Folder = %APPDATA%\evrodex\ddna
            // Config File = BTReader.conf

            // Get the path to the application data folder
            string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            // Append the new directory
            Logger.Log(string.Format("AppData Folder path: {0}", appDataFolder));
            string appDataPathFolder = System.IO.Path.Combine(appDataFolder, B4I_APPDATA_DIR);

            // Check if the Evrodex folder  exists
            bool folderExists = System.IO.Directory.Exists(appDataPathFolder);
            Logger.Log(string.Format("EvroDex AppData folder: {0} (Exists: {1})", appDataPathFolder, folderExists));

            if (!folderExists)
            {
                // Create the folder if does not exist
                DirectoryInfo newDir = System.IO.Directory.CreateDirectory(appDataPathFolder);
                Logger.Log(string.Format("{0}" + (newDir.Exists ? " Created" : " Not Created"), newDir.FullName));
            }

            string ddnaAppDataPathFolder = System.IO.Path.Combine(appDataPathFolder, BTCFGMGR_DIR);
            folderExists = System.IO.Directory.Exists(ddnaAppDataPathFolder);
            Logger.Log(string.Format("DDNA AppData folder: {0} (Exists: {1})", ddnaAppDataPathFolder, folderExists));
            if (!folderExists)
            {
                // Create the folder if does not exist
                DirectoryInfo newDir = System.IO.Directory.CreateDirectory(ddnaAppDataPathFolder);
                Logger.Log(string.Format("{0}" + (newDir.Exists ? " Created" : " Not Created"), newDir.FullName));
            }

            // Get the path to the file in the folder
            this.configFile = System.IO.Path.Combine(ddnaAppDataPathFolder, BTCFGMGR_CONF_FILE);

            // Create the file if it does not exist
            bool fileExists = System.IO.File.Exists(this.configFile);
            Logger.Log(string.Format("BTReader.conf file: {0} (Exists: {1})", this.configFile, fileExists));
            if (!fileExists)
            {
                // CreateText opens a writer on a new empty file; disposing it at once releases the
                // handle so later ReadAllText and WriteAllText calls can open the file.
                System.IO.File.CreateText(this.configFile).Dispose();
                Console.Out.WriteLine(string.Format("Config File Created", this.configFile));
            }
        }

        private void onDeviceScanStopped(BTReader reader, BluetoothLEAdvertisementWatcher scanner)
        {
            // The null check avoids invoking an event that has no subscribers.
            if (this.DeviceScanStopped != null)
            {
                this.DeviceScanStopped(reader, scanner);
            }
        }

        public ConfiguredDevices GetConfiguredDevices()
        {
            // The whole file is reread on every call, so each caller gets a fresh object
            // reflecting the latest write; an empty file yields an empty list.
            string content = System.IO.File.ReadAllText(configFile);
            Logger.Log(string.Format("GetConfiguredDevices(): conf file: {0}; contents: {1}", configFile, content));
            return ConfiguredDevices.Deserialize(content);
        }

        public void SetConfiguredDevices(ConfiguredDevices devices)
        {
            string fileContent = devices.Serialize();
            Logger.Log(string.Format("SetConfiguredDevices(): conf file: {0}; contents: {1}", configFile, fileContent));
            // Overwrites the file with the full list, so callers read, change and write back the
            // whole set.
            System.IO.File.WriteAllText(this.configFile, fileContent);
        }

        private bool writeConfiguration()
        {
            return false;
        }

        public static BTConfigManager GetIstance()
        {
            // The first call builds the manager, including the folder and file setup; later calls
            // return the same object.
            if(mConfigMan == null)
            {
                mConfigMan = new BTConfigManager();
            }

            return mConfigMan;
        }

        public void startScan(TypedEventHandler<BTConfigManager, BTReaderInfo> callback)
        {
            startScan(null, 0, callback);
        }
        public void startScan(string name, TypedEventHandler<BTConfigManager, BTReaderInfo> callback)
        {
            startScan(name, 0, callback);
        }
        public void startScan(string name, UInt64 mac, TypedEventHandler<BTConfigManager, BTReaderInfo> callback)
        {
            // Each call replaces the filters from any earlier scan, even when the callback is
            // already subscribed.
            this.mNameFilter = name;
            this.mMacAddressFilter = mac;

            // A null callback still starts the watcher; discoveries then go only to existing
            // subscribers.
            if (callback != null)
            {
                // Adding the same delegate twice subscribes it twice, and stopScan removes one
                // subscription per call.
                this.FoundDeviceCallback += callback;
            }
            mReader.startWatcher();

        }

        public void stopScan(TypedEventHandler<BTConfigManager, BTReaderInfo> callback)
        {
            if(callback != null)
            {
                if(this.FoundDeviceCallback != null)
                {
                    if (this.FoundDeviceCallback.GetInvocationList().Contains(callback))
                    {
                        this.FoundDeviceCallback -= callback;
                    }
                }
            }
            // The watcher stops even when the callback was null or not subscribed.
            mReader.stopWatcher();
        }

        public void Disconnect()
        {
            Logger.Log("Disconnecting...");
            mReader.disconnect(0);
            Logger.Log("Disconnected");
        }

        public string[] ListPairedReaders(api_key_t api_key_type= api_key_t.API_EVRODEX)
        {
            /* Evrodex API shouls list only paired "Evrodex" device
             * renreria API shouls list only paired "renreria" device
             */
            List<string> paired = new List<string>();
            // Each call rereads the file, and names come back in file order.
            foreach( ConfiguredDevice dev in GetConfiguredDevices().GetConfiguredDevices())
            {
                if (dev.GetApiKeyType() == api_key_type)
                {
                    paired.Add(dev.GetName());
                }
            }
            return paired.ToArray();
        }

        public string getATR(string name)
        {
            string atr = null;
            try
            {
                // An unknown name makes GetConfiguredDevice return null, so the GetATR call
                // throws; that exception is logged and rethrown to the caller.
                atr = GetConfiguredDevices().GetConfiguredDevice(name).GetATR();
            }
            catch (Exception ex)
            {
                Logger.Log("getATR(): Error while connecting");
                throw ex;
            }
            Logger.Log(string.Format("getATR(): atr={0}", atr == null ? "<NONE>" : atr));
            return atr;
        }
        public BTReader connectToPairedDevice(string name, api_key_t api_authorization_key)
        {
            try
            {
                // An unknown name gives null here, so the next line throws, and the catch below
                // logs and rethrows that exception.
                ConfiguredDevice device = GetConfiguredDevices().GetConfiguredDevice(name);
                Logger.Log(string.Format("Connecting to {0}...", device.GetName()));
                Logger.Log(string.Format("-> MAC {0:X8}...", device.GetMacAddress()));
                Logger.Log(string.Format("-> ATR: {0}...", device.GetATR()));
                // The stored key type must equal the requested one; a mismatch is reported as an
                // IOException before any connection is attempted.
                if (api_authorization_key != device.GetApiKeyType())
                {
                    Logger.Log(string.Format("Error: API key type mismatch!"));
                    throw new IOException(string.Format("AuthFast:authentication failed: invalid key?"));
                }
                mReader.connect(device.GetMacAddress());

                Logger.Log("Connected");
                Logger.Log("AutoStartAuthenticatedSession...");
                // Pairing data and key type come from the stored entry written when pairDevice
                // succeeded.
                mReader.AutoStartAuthenticatedSession(device.GetPairingData(), device.GetApiKeyType(), false, CONNECTION_TIMEOUT);
                return mReader;
            }
            catch (Exception ex)
            {
                Logger.Log("connectToPairedDevice(): Error while connecting");
                Logger.Log("connectToPairedDevice(): Error" + ex.Message);
                Logger.Log("connectToPairedDevice(): Error" + ex.StackTrace);
                throw ex;
            }
        }
        public bool pairDevice(BTReaderInfo device, api_key_t api_authorization_key)
        {
            try
            {
                // Readers not advertising pairing mode are refused without connecting.
                if (device.inPairing)
                {
                    Logger.Log("Connecting...");
                    mReader.connect(device.macAddress);

                    Logger.Log("Connected");
                    Logger.Log("Pairing...");

                    // Pairing produces the id and key that are stored and later reused by
                    // connectToPairedDevice.
                    PairingData pairing = mReader.doCustomPair(CONNECTION_TIMEOUT);
                    Logger.Log(string.Format("Paired: {0}", pairing.ToString()));

                    Logger.Log("AutoStartAuthenticatedSession...");
                    mReader.AutoStartAuthenticatedSession(pairing, api_authorization_key, false, CONNECTION_TIMEOUT);

                    Logger.Log("reading ATR, powering on CARD...");
                    // The card is powered only to capture its ATR for the stored entry, and is
                    // powered off again right after.
                    mAtr = mReader.powerON(false, false, 0);
                    Logger.Log("ATR:" + mAtr.ToString());
                    Logger.Log("RAW ATR:" + mAtr.ToRawString());
                    Logger.Log("powering off card...");
                    mReader.powerOFF();

                    ConfiguredDevices devices = GetConfiguredDevices();
                    // The ATR is stored in its raw string form, which is the text getATR later
                    // returns.
                    ConfiguredDevice confDev = new ConfiguredDevice(device.name, device.macAddress, mAtr.ToRawString(), pairing, api_authorization_key);
                    // The card is off again, so isPowerON must say so.
                    mAtr = null;
                    // If an entry with this name already exists, Add only replaces its pairing
                    // data, so its stored MAC, ATR and key type stay as before.
                    devices.Add(confDev);
                    SetConfiguredDevices(devices);
                    return true;
                }
                else
                {
                    Logger.Log("Device not in pairing");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("pairDevice(): Error while connecting");
                Logger.Log("pairDevice(): error:" + ex.Message);
                Logger.Log("pairDevice():" + ex.StackTrace );
                // A failure at any step returns false, and nothing is written to the file.
                return false;
            }
        }

        public bool isConnected()
        {
            return mReader.isConnected();
        }
        public bool isAuthenticated()
        {
            return mReader.isAuthenticated();
        }

        #region CallBacks
 
        private void FoundDevice(BTReader reader, BTReaderInfo readerInfo)
        {
            bool found = false;
            // Events from any other reader are ignored.
            if(reader == this.mReader)
            {
                Logger.Log("found device: " + readerInfo.name);
                // Example: a filter of "EVR" with MAC 0 accepts every name containing EVR, and
                // with a nonzero MAC both must match. With no name filter, the MAC filter is not
                // checked at all.
                if (this.mNameFilter != null)
                {
                    if (readerInfo.name.Contains(this.mNameFilter))
                    {
                        Logger.Log("found device matching mNameFilter: " + this.mNameFilter);
                        if (this.mMacAddressFilter != 0)
                        {
                            if (readerInfo.macAddress == this.mMacAddressFilter)
                            {
                                Logger.Log(string.Format("found device matching mac address: {0:X} ", this.mMacAddressFilter));
                                found = true;
                            }
                        }
                        else
                        {
                            found = true;
                        }
                    }
                }
                else
                {
                    found = true;
                }
            }
            if(found && this.FoundDeviceCallback != null)
            {
                this.FoundDeviceCallback(this, readerInfo);
            }
        }
        #endregion

        #region card

        public bool isPowerON()
        {
            // True only between a successful PowerOn and the next PowerOff; it does not query the
            // reader.
            return (mAtr != null);
        }

        public ATR PowerOn()
        {
            Logger.Log("Power ON...");
            try
            {
                // When not connected this returns null without touching mAtr, so an earlier ATR
                // still counts as powered on.
                if (!mReader.isConnected())
                {
                    Logger.Log("NOT CONNECTED...");
                    return null;
                }
                mAtr = mReader.powerON(true, true, 0);
                Logger.Log(string.Format("ATR: {0}\n", mAtr.ToString()));
                Logger.Log(string.Format("RAW ATR: {0}\n", mAtr.ToRawString()));
                return mAtr;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
                Logger.Log(ex.StackTrace);
            }
            // Exceptions are logged and swallowed, so null means either not connected or a failed
            // power-on.
            return null;
        }
        public void PowerOff()
        {
            Logger.Log("Power OFF...");
            // Cleared first, so the card counts as off even if the reader is not connected or
            // powerOFF throws.
            mAtr = null;
            try
            {
                if (!mReader.isConnected())
                {
                    Logger.Log("NOT CONNECTED...");
                    return;
                }
                mReader.powerOFF();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
                Logger.Log(ex.StackTrace);
                throw ex;
            }

        }
        /// <summary>
        /// The title only prefixes the log lines; the reader's response is returned as is, and
        /// errors are logged and rethrown.
        /// </summary>
        public byte[] sendAPDU( byte[] apdu, string title="")
        {
            Logger.Log("sendAPDU()...");
            try
            {
                Logger.Log(title + "-> SEND:" + apdu.ByteArrayToString());
                byte[] resp = mReader.transmitAPDU(apdu);
                Logger.Log(title + "<- RESP:" + resp.ByteArrayToString());
                return resp;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
                Logger.Log(ex.StackTrace);
                throw ex;
            }
        }
        #endregion

    }

}
