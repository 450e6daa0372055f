/*
 * Creates a SoftHSM token once in the static constructor, then tests the cryptoki wrapper on it:
 * slot listing around Initialize, token details, sessions and Slot comparison. Each Initialize is
 * paired with a Release in a finally block, so later tests can initialize again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using com.evrodex.cryptoki;
using Xunit;

namespace Tests
{
    /// <summary>The PKCS#11 wrapper on softhsm2, with a token of the run's own.</summary>
    public class CryptokiTests
    {
        private const string LABEL = "Evrodex test";

        /// <summary>
        /// Binding to libc ties these tests to Unix-like systems.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>softhsm2 reads SOFTHSM2_CONF from the native environment, so it is set there too.</summary>
        static CryptokiTests()
        {
            string folder = Path.Combine(TestEnvironment.Folder, "softhsm");
            Directory.CreateDirectory(Path.Combine(folder, "tokens"));
            string conf = Path.Combine(folder, "softhsm2.conf");
            File.WriteAllText(conf, "directories.tokendir = " + Path.Combine(folder, "tokens") + "\nobjectstore.backend = file\nlog.level = ERROR\n");
            setenv("SOFTHSM2_CONF", conf, 1);
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
            // The module path is only defaulted when unset, so a different path can be given from
            // outside.
            if (Environment.GetEnvironmentVariable("CRYPTOKI_MODULE") == null)
            {
                Environment.SetEnvironmentVariable("CRYPTOKI_MODULE", "/usr/lib/softhsm/libsofthsm2.so");
            }
            // --free takes the first free slot. A non-zero exit fails the static constructor, and
            // every test of the class then fails with a TypeInitializationException.
            Process init = Process.Start("softhsm2-util", new[] { "--init-token", "--free", "--label", LABEL, "--so-pin", "12345678", "--pin", "1234" });
            init.WaitForExit();
            Assert.Equal(0, init.ExitCode);
        }

        private static Token InitialisedToken()
        {
            // Single fails unless exactly one token carries the label.
            return Cryptoki.GetAvailableSlots().Select(s => s.GetToken()).Single(t => t.Label == LABEL);
        }

        [Fact]
        public void Slots_are_listed_between_initialize_and_release()
        {
            // Listing slots before Initialize must fail with 0x190, which is
            // CKR_CRYPTOKI_NOT_INITIALIZED in PKCS#11.
            CryptokiException early = Assert.Throws<CryptokiException>(() => Cryptoki.GetAvailableSlots());
            Assert.Equal("C_GetSlotList failed: CKR 0x00000190", early.Message);

            Cryptoki.Initialize();
            try
            {
                Slot[] slots = Cryptoki.GetAvailableSlots();
                // SoftHSM lists one free slot beyond its initialised tokens, so one token gives
                // two slots.
                Assert.Equal(2, slots.Length);
                Array.Sort(slots);
                Assert.True(slots[0]._id < slots[1]._id);
            }
            finally
            {
                Cryptoki.Release();
            }
        }

        [Fact]
        public void Token_details_come_from_the_module()
        {
            Cryptoki.Initialize();
            try
            {
                Token token = InitialisedToken();
                // CK_TOKEN_INFO text fields are blank-padded fixed-width arrays, so these exact
                // matches show the padding is trimmed; the serial number fills all 16 characters.
                Assert.Equal("SoftHSM project", token.ManufacturerID);
                Assert.Equal("SoftHSM v2", token.Model);
                Assert.Equal(16, token.SerialNumber.Length);
                Assert.True(token.HasRandomNumberGenerator);
                Assert.True(token.RequiresLogin);
                Assert.True(token.UserPinInitialized);
                Assert.False(token.IsWriteProtected);

                // SoftHSM has no slot with this id. Only the message prefix is checked, so the
                // error code is not pinned.
                CryptokiException unknown = Assert.Throws<CryptokiException>(() => new Slot { _id = 0x7ffffff0 }.GetToken());
                Assert.StartsWith("C_GetTokenInfo failed", unknown.Message);
            }
            finally
            {
                Cryptoki.Release();
            }
        }

        [Fact]
        public void Sessions_open_read_only_and_read_write()
        {
            Cryptoki.Initialize();
            try
            {
                Token token = InitialisedToken();
                Session readOnly = token.OpenSession(SessionType.ReadOnly);
                Session readWrite = token.OpenSession(SessionType.ReadWrite);
                Assert.NotEqual(0UL, readOnly._handle);
                Assert.NotEqual(readOnly._handle, readWrite._handle);
            }
            finally
            {
                Cryptoki.Release();
            }
        }

        [Fact]
        public void Slots_compare_only_with_slots()
        {
            // Comparing with anything but a Slot must throw ArgumentException rather than order
            // the two values.
            Assert.Throws<ArgumentException>(() => new Slot().CompareTo("slot"));
        }
    }
}
