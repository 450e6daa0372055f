/*
 * Stores paired readers as text with one row per reader, and keeps them in an in-memory list
 * looked up by name. A ConfiguredDevice holds a reader's name, MAC, ATR, pairing data and key
 * type, and turns itself into or back from a semicolon-separated row. ConfiguredDevices holds the
 * list, finds, adds and removes entries by name, and converts the whole list to and from
 * newline-separated text. Reading fills each entry in place on a fresh ConfiguredDevice, and a
 * short row or an unparsable MAC or key type falls back to defaults instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelriLio
{
    public class ConfiguredDevice
    {
        private String mName;
        private UInt64 mMacAddress;
        private string mATR;
        private PairingData mPairingData;
        private api_key_t mApiKeyType;

        /// <summary>
        /// The key type is not set here and keeps the enum's default value.
        /// </summary>
        public ConfiguredDevice(String name, UInt64 macAddress, string atr, PairingData pairingData)
        {
            this.mName = name;
            this.mMacAddress = macAddress;
            this.mPairingData = pairingData;
            this.mATR = atr;
        }

        public ConfiguredDevice(String name, UInt64 macAddress, string atr, 
                                PairingData pairingData, api_key_t apiKeyType)
        {
            this.mName = name;
            this.mMacAddress = macAddress;
            this.mPairingData = pairingData;
            this.mATR = atr;
            this.mApiKeyType = apiKeyType;
        }

        public ConfiguredDevice()
        {
            // Deserialize writes the pairing id and key into this object, so it must exist before
            // that call.
            this.mPairingData = new PairingData();
        }

        public PairingData GetPairingData()
        {
            // Returns a new PairingData built from the stored id and key rather than the stored
            // object itself.
            return new PairingData(this.mPairingData.pairingId, this.mPairingData.pairingKey);
        }

        public void SetPairingData(PairingData pairingData)
        {
            this.mPairingData = new PairingData(pairingData.pairingId, pairingData.pairingKey);
        }

        public string GetName()
        {
            return this.mName;
        }

        public void SetName(string name)
        {
            this.mName = name;
        }

        public UInt64 GetMacAddress()
        {
            return this.mMacAddress;
        }

        public void SetMacAddress(UInt64 macAddress)
        {
            this.mMacAddress = macAddress;
        }

        public string GetATR()
        {
            return this.mATR;
        }

        public void SetATR(string atr)
        {
            this.mATR = atr;
        }

        public api_key_t GetApiKeyType()
        {
            return this.mApiKeyType;
        }

        public void SetApiKeyType(api_key_t apiKeyType)
        {
            this.mApiKeyType = apiKeyType;
        }

        public static String SerializeAll(ConfiguredDevice[] devices)
        {
            StringBuilder sb = new StringBuilder();
            foreach(ConfiguredDevice device in devices)
            {
                // Each row ends with a newline, including the last one.
                sb.Append(device.Serialize()  + "\n");
            }

            return sb.ToString();
        }

        public static ConfiguredDevice[] DeserializeAll(String devices)
        {
            List<ConfiguredDevice> devList = new List<ConfiguredDevice>(100);
            if(devices.Length > 0)
            {
                String[] rows = devices.Split('\n');
                foreach (String rr in rows)
                {
                    // Trimming stray carriage returns lets files with CRLF line ends parse, and
                    // blank rows, such as the one after the final newline, are skipped.
                    string r = rr.Trim('\n', '\r');
                    if (r.Length > 0)
                    {
                        ConfiguredDevice conf = new ConfiguredDevice().Deserialize(r);
                        devList.Add(conf);
                    }
                }
            }
            return devList.ToArray();
        }

        public String Serialize()
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.PutByte(this.mPairingData.pairingId);
            buffer.Put(this.mPairingData.pairingKey);
            string macAddressString = this.mMacAddress.ToString();
            // Row layout is name;mac;atr;pairing;keytype. The MAC is decimal text, the pairing
            // field is the id byte followed by the key bytes as text from ByteArrayToString, and
            // the key type is its integer value.
            return this.mName + ";" + macAddressString + ";" + this.mATR + ";" + buffer.ToArray().ByteArrayToString()
              + ";" + ((int)this.mApiKeyType).ToString("d");
        }

        public ConfiguredDevice Deserialize(String s)
        {
            String[] tokens = s.Split(';');
            // With fewer than four fields, name, MAC, ATR and pairing data stay unset, but the key
            // type is still set below.
            if (tokens.Length > 3)
            {
                this.mName = tokens[0];

                // A MAC that fails to parse becomes 0, since TryParse writes 0 on failure.
                UInt64.TryParse(tokens[1].Trim(), out this.mMacAddress);
                this.mATR = tokens[2];

                ByteBuffer buffer = new ByteBuffer(tokens[3].TrimEnd().StringToByteArray());

                this.mPairingData.pairingId = buffer.GetByte();

                // The first byte is the pairing id and every remaining byte becomes the key, so
                // the key length follows the stored text.
                this.mPairingData.pairingKey = buffer.Get((int)buffer.Remaining());
            }
            // Rows without a fifth field, or with a value other than 0 or 1, fall back to the
            // Evrodex key type.
            this.mApiKeyType = api_key_t.API_EVRODEX;
            if (tokens.Length > 4)
            {
                var intval=0;
                // Unparsable text leaves intval at 0, which selects Evrodex.
                Int32.TryParse(tokens[4].TrimEnd(), out intval);
                if (intval == 0)
                {
                    this.mApiKeyType = api_key_t.API_EVRODEX;
                }
                else if (intval == 1)
                {
                    this.mApiKeyType = api_key_t.API_RENRERIA;
                }
            }
            return this;
        }
    }

    public class ConfiguredDevices
    {
        private List<ConfiguredDevice> mDevices = new List<ConfiguredDevice>();

        public ConfiguredDevice GetConfiguredDevice(String name)
        {
            foreach(ConfiguredDevice d in mDevices)
            {
                // Exact, case-sensitive match; the first match wins, and null means no entry has
                // that name.
                if(d.GetName() == name)
                {
                    return d;
                }
            }
            return null;
        }

        public void Add(ConfiguredDevice newDev)
        {
            bool exists = false;
            foreach (ConfiguredDevice d in mDevices)
            {
                // Every entry with the same name gets the new pairing data, and the new object is
                // added only when none matches; the MAC, ATR and key type of a matched entry are
                // not changed.
                if (d.GetName() == newDev.GetName())
                {
                    exists = true;
                    d.SetName(newDev.GetName());
                    d.SetPairingData(newDev.GetPairingData());
                }
            }
            if(!exists)
            {
                mDevices.Add(newDev);
            }
        }

        public void Remove(ConfiguredDevice dev)
        {
            if(mDevices.Contains(dev))
            {
                mDevices.Remove(dev);
            }
        }

        public void Remove(String name)
        {
            List<ConfiguredDevice> toRemove = new List<ConfiguredDevice>();
            foreach (ConfiguredDevice d in mDevices)
            {
                if (d.GetName() == name)
                {
                    // Matches are collected first because removing from the list inside its own
                    // foreach would throw.
                    toRemove.Add(d);
                }
            }
            foreach (ConfiguredDevice d in toRemove)
            {
                mDevices.Remove(d);
            }
        }

        public ConfiguredDevice[] GetConfiguredDevices()
        {
            // Returns a copy of the list, so callers can remove entries while iterating it.
            return mDevices.ToArray();
        }

        public string Serialize()
        {
            return ConfiguredDevice.SerializeAll(mDevices.ToArray());
        }

        public static string SerializeAll(ConfiguredDevice[] devices)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ConfiguredDevice device in devices)
            {
                sb.Append(device.Serialize() + "\n");
            }

            return sb.ToString();
        }

        public static ConfiguredDevices Deserialize(string devices)
        {
            ConfiguredDevice[] tmpDevArr = DeserializeAll(devices);
            ConfiguredDevices devs = new ConfiguredDevices();
            foreach (ConfiguredDevice dev in tmpDevArr)
            {
                // Rows are added directly rather than through Add, so duplicate names in the file
                // are kept as separate entries.
                devs.mDevices.Add(dev);
            }
            return devs;
        }

        public static ConfiguredDevice[] DeserializeAll(String devices)
        {
            List<ConfiguredDevice> devList = new List<ConfiguredDevice>(100);
            if (devices.Length > 0)
            {
                String[] rows = devices.Split('\n');
                foreach (String rr in rows)
                {
                    string r = rr.Trim('\n', '\r');
                    if (r.Length > 0)
                    {
                        ConfiguredDevice conf = new ConfiguredDevice().Deserialize(r);
                        devList.Add(conf);
                    }
                }
            }
            return devList.ToArray();
        }
    }
}
