/*
 * Pairs a simulated reader through DalteRo's BLEOperations batch command, then drives
 * BTConfigManager over it: connecting and authenticating, powering the card on, exchanging APDUs,
 * powering off and disconnecting, plus failed connects and filtered scans. The expected answers
 * follow from the simulated reader and its card, which echoes each APDU's data field followed by
 * 90 00.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using DalteRo;
using SelriLio;
using Xunit;

namespace Tests
{
    /// <summary>A card session and filtered scans through BTConfigManager, on readers paired with DalteRo.</summary>
    public class CardSessionTests
    {
        /// <summary>Pairs the reader under its key type as DalteRo's batch pair does.</summary>
        internal static void Pair(string name, string keyType)
        {
            BLEOperations ops = new BLEOperations();
            // Starts at -1, so a call that never assigns it fails the check for 0.
            int result = -1;
            TestEnvironment.Console(() => result = ops.execute_batch(new[] { "pair", name, keyType, "5" }));
            Assert.Equal(0, result);
        }

        [Fact]
        public void Card_session_through_a_paired_reader()
        {
            Pair("Alpha", "0");
            BTConfigManager manager = BTConfigManager.GetIstance();

            manager.connectToPairedDevice("Alpha", api_key_t.API_EVRODEX);
            Assert.True(manager.isConnected());
            Assert.True(manager.isAuthenticated());

            ATR atr = manager.PowerOn();
            // Power-on returns the ATR from Alpha's line in the readers file, so this value must
            // match that line.
            Assert.Equal("3b8f8001804f0ca000000306030001000000006a", atr.ToRawString());
            Assert.Equal(atr.ToRawString(), manager.getATR("Alpha"));
            Assert.True(manager.isPowerON());

            // Lc is 02, so the card echoes 3f 00 and then appends 90 00.
            Assert.Equal(new byte[] { 0x3f, 0x00, 0x90, 0x00 }, manager.sendAPDU("00a40400023f00".StringToByteArray()));
            byte[] data = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            // The card's 202-byte answer (200 data bytes plus 90 00) exceeds the reader's 92-byte
            // IFS, so it comes back chained as 92, 92 and 18 bytes, which tests reassembly.
            byte[] longApdu = new byte[] { 0x80, 0x10, 0x00, 0x00, 200 }.Concat(data).ToArray();
            Assert.Equal(data.Concat(new byte[] { 0x90, 0x00 }), manager.sendAPDU(longApdu));
            // This APDU is shorter than the four header bytes, so the card answers 67 00.
            Assert.Equal(new byte[] { 0x67, 0x00 }, manager.sendAPDU(new byte[] { 0x00, 0xb0 }));

            manager.PowerOff();
            Assert.False(manager.isPowerON());
            manager.Disconnect();
            Assert.False(manager.isConnected());
        }

        [Fact]
        public void Connecting_under_the_other_key_type_or_an_unknown_name_throws()
        {
            Pair("Alpha", "0");
            BTConfigManager manager = BTConfigManager.GetIstance();

            // Alpha was paired under key type 0, so authenticating under API_RENRERIA fails and
            // the manager is left unconnected.
            IOException wrongKey = Assert.Throws<IOException>(() => manager.connectToPairedDevice("Alpha", api_key_t.API_RENRERIA));
            Assert.Equal("AuthFast:authentication failed: invalid key?", wrongKey.Message);
            Assert.False(manager.isConnected());
            Assert.ThrowsAny<Exception>(() => manager.connectToPairedDevice("Nobody", api_key_t.API_EVRODEX));
        }

        [Fact]
        public void Filtered_scans_deliver_only_matching_readers_until_stopped()
        {
            BTConfigManager manager = BTConfigManager.GetIstance();
            ConcurrentBag<string> found = new ConcurrentBag<string>();
            Windows.Foundation.TypedEventHandler<BTConfigManager, BTReaderInfo> callback = (m, info) => found.Add(info.name);

            manager.startScan("lph", callback);
            // 700 ms covers about 2.8 of the watcher's 250 ms advertising rounds.
            Thread.Sleep(700);
            manager.stopScan(callback);
            Assert.NotEmpty(found);
            Assert.All(found, name => Assert.Equal("Alpha", name));

            found.Clear();
            manager.startScan("a", 0xA0A0A0A0A002, callback);
            Thread.Sleep(700);
            manager.stopScan(callback);
            Assert.NotEmpty(found);
            Assert.All(found, name => Assert.Equal("Beta", name));

            // This pause lets a round already under way finish before clearing; the next 600 ms,
            // which span over two rounds, must then bring no callback, showing that stopScan ended
            // delivery.
            Thread.Sleep(300);
            found.Clear();
            Thread.Sleep(600);
            Assert.Empty(found);
        }
    }
}
