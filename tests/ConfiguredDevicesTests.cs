/*
 * Round-trips rows through Serialize and Deserialize, checks that adding a known name keeps its
 * row apart from the pairing, checks the fallbacks for malformed rows, and checks the hex helpers.
 */
using System;
using SelriLio;
using Xunit;

namespace Tests
{
    /// <summary>The BTReader.conf row format and the hex helpers that it rests on.</summary>
    public class ConfiguredDevicesTests
    {
        [Fact]
        public void Rows_round_trip_with_pairing_and_key_type()
        {
            ConfiguredDevices devices = new ConfiguredDevices();
            devices.Add(new ConfiguredDevice("Alpha", 176611750092801, "3b00", new PairingData(7, new byte[] { 0xaa, 0x0b }), api_key_t.API_RENRERIA));
            devices.Add(new ConfiguredDevice("Beta", 2, "3b01", new PairingData(1, new byte[] { 1 })));

            string text = devices.Serialize();
            // Row fields are the name, the decimal MAC, the ATR, the pairing id as one hex byte
            // followed by the key, and the key type as a digit. Here id 7 and key aa0b give
            // 07aa0b, RENRERIA gives 1 and the default gives 0.
            Assert.Equal("Alpha;176611750092801;3b00;07aa0b;1\nBeta;2;3b01;0101;0\n", text);

            // The line endings become CRLF to show that parsing accepts them.
            ConfiguredDevice alpha = ConfiguredDevices.Deserialize(text.Replace("\n", "\r\n")).GetConfiguredDevice("Alpha");
            Assert.Equal(176611750092801UL, alpha.GetMacAddress());
            Assert.Equal("3b00", alpha.GetATR());
            Assert.Equal(7, alpha.GetPairingData().pairingId);
            Assert.Equal(new byte[] { 0xaa, 0x0b }, alpha.GetPairingData().pairingKey);
            Assert.Equal(api_key_t.API_RENRERIA, alpha.GetApiKeyType());
        }

        [Fact]
        public void Adding_a_known_name_replaces_only_its_pairing()
        {
            ConfiguredDevices devices = ConfiguredDevices.Deserialize("Alpha;1;3b00;0100;1\n");
            devices.Add(new ConfiguredDevice("Alpha", 9, "3bff", new PairingData(2, new byte[] { 5 }), api_key_t.API_EVRODEX));

            // The MAC 1, the ATR 3b00 and the key type 1 stay; only the pairing becomes 0205.
            Assert.Equal("Alpha;1;3b00;0205;1\n", devices.Serialize());
        }

        [Fact]
        public void Short_rows_and_odd_key_types_fall_back()
        {
            // A bad MAC gives 0, a missing or out-of-range key type gives EVRODEX, a two-field row
            // keeps no name, and the blank lines yield no rows.
            ConfiguredDevice[] rows = ConfiguredDevices.DeserializeAll("Alpha;x;3b00;0100\nBeta;2;3b00;0100;7\nGamma;3\n\n");

            Assert.Equal(3, rows.Length);
            Assert.Equal(0UL, rows[0].GetMacAddress());
            Assert.Equal(api_key_t.API_EVRODEX, rows[0].GetApiKeyType());
            Assert.Equal(api_key_t.API_EVRODEX, rows[1].GetApiKeyType());
            Assert.Null(rows[2].GetName());
        }

        [Fact]
        public void Hex_helpers_use_two_lowercase_digits_a_byte()
        {
            Assert.Equal("0aff00", new byte[] { 0x0a, 0xff, 0 }.ByteArrayToString());
            Assert.Equal(new byte[] { 0x0a, 0x1f }, "0A1f".StringToByteArray());
            // Three digits cannot form whole bytes, so this call throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => "abc".StringToByteArray());
        }
    }
}
