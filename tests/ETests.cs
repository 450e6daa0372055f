/*
 * Checks the smart-card layer built over the stub BLE readers. A CSCardContext walks the paired
 * readers, a CSCardReader powers and talks to its card and reports status through raw PC/SC-style
 * structures, and CSCardCard holds transactions through named mutexes. The key type is chosen by
 * the static CSCardContext.api_key_type, so it carries from test to test. The pointers and the
 * Module1 allocation helpers need the unsafe class. The last tests cover ATR protocol parsing, the
 * trace prefix of LoggerClass, and the serialization of e.ModuleLoadExceptionHandlerException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using SelriLio;
using Xunit;

namespace Tests
{
    /// <summary>The PC/SC-style layer over the BLE readers, joined as examples/e joins it.</summary>
    public unsafe class ETests
    {
        /// <summary>
        /// Expected values of the state word filled by getCurrentStatus, one bit each.
        /// </summary>
        private const uint SCARD_ABSENT = 1, SCARD_PRESENT = 2, SCARD_POWERED = 4;

        /// <summary>
        /// getFirstReader restarts the context's cursor and getNextReader advances it until it
        /// returns null, so a walk must begin with getFirstReader.
        /// </summary>
        private static List<CSCardReader> Walk(CSCardContext context)
        {
            List<CSCardReader> readers = new List<CSCardReader>();
            for (CSCardReader reader = context.getFirstReader(); reader != null; reader = context.getNextReader())
            {
                readers.Add(reader);
            }
            return readers;
        }

        /// <summary>
        /// Pairs the reader under key type 0, selects API_EVRODEX (which lists the rows of that key
        /// type, as the context test shows), and returns the matching reader from a fresh context.
        /// </summary>
        private static CSCardReader PairedReader(string name)
        {
            CardSessionTests.Pair(name, "0");
            CSCardContext.api_key_type = api_key_t.API_EVRODEX;
            using (CSCardContext context = new CSCardContext())
            {
                return Walk(context).Find(r => r.GetId() == name);
            }
        }

        /// <summary>True when another thread can take the named mutex now; it lets it go at once.</summary>
        private static bool FreeElsewhere(string name)
        {
            // taken is written on the other thread and read only when the join succeeded, because
            // && skips it otherwise; a thread still running therefore counts as not free.
            bool taken = false;
            return GetsThrough(() =>
            {
                // A named mutex is owned per thread, so the check runs on a new thread; if the
                // test thread held the mutex, it would simply take it again.
                using (Mutex mutex = new Mutex(false, name))
                {
                    taken = mutex.WaitOne(0);
                    if (taken)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }) && taken;
        }

        /// <summary>True when the action, run on a thread of its own, gets through within 300 ms.</summary>
        private static bool GetsThrough(Action action)
        {
            // The thread is a background thread so that one left blocked on a lock does not keep
            // the process alive; when the 300 ms join fails, it is left waiting.
            Thread thread = new Thread(() => action()) { IsBackground = true };
            thread.Start();
            return thread.Join(300);
        }

        [Fact]
        public void Context_walks_the_readers_paired_under_its_key_type_and_frees_its_memory()
        {
            // Tau carries key type 1 and must not appear under API_EVRODEX, while Omega and Sigma
            // carry 0.
            File.WriteAllText(TestEnvironment.SettingsFile, "Omega;1;3b00;0100;0\nSigma;2;3b00;0100;0\nTau;3;3b00;0100;1\n");
            CSCardContext.api_key_type = api_key_t.API_EVRODEX;
            CSCardContext context = new CSCardContext();
            CSCardContext again = new CSCardContext();

            List<string> names = Walk(context).ConvertAll(r => r.GetId());
            Assert.Contains("Omega", names);
            Assert.Contains("Sigma", names);
            Assert.DoesNotContain("Tau", names);
            // No reader appears twice, and a second context walks the same names in the same
            // order.
            Assert.Equal(names.Count, new HashSet<string>(names).Count);
            Assert.Equal(names, Walk(again).ConvertAll(r => r.GetId()));

            // cancel sets a flag that stays set until resetCancelStatus clears it.
            Assert.True(context.cancel());
            Assert.True(context.isCancelled());
            context.resetCancelStatus();
            Assert.False(context.isCancelled());

            // A 16-byte block from Module1.malloc is handed to the context; Dispose must empty
            // m_memory and null the block's pointer.
            CScardMemory block = new CScardMemory(Module1.malloc(16), 16);
            context.m_memory.Add(block);
            context.Dispose();
            Assert.Empty(context.m_memory);
            Assert.True(block.m_pvMem == null);
        }

        [Fact]
        public void Card_through_a_reader_is_powered_transmitted_to_and_shut_down()
        {
            // Alpha has pairing flag 1 and key type 0 in the stub readers, so it pairs and the
            // API_EVRODEX walk finds it.
            CSCardReader reader = PairedReader("Alpha");
            uint state;

            // startup links to the reader; the card is then present, but it is not powered until
            // powerCard.
            Assert.True(reader.startup());
            reader.getCurrentStatus(&state, true);
            Assert.Equal(SCARD_PRESENT, state);
            Assert.True(reader.powerCard());
            Assert.True(reader.getCard().poweredUp);
            reader.getCurrentStatus(&state, false);
            Assert.Equal(SCARD_POWERED, state);

            SCARD_READERSTATEW readerState = default;
            // The structure is read by byte offsets: a 32-bit state word at 20, the ATR length at
            // 24, and the ATR bytes from 28, here Alpha's 20-byte ATR as paired.
            byte* raw = (byte*)&readerState;
            Assert.True(reader.getStatus(&readerState));
            Assert.Equal(0x122u, *(uint*)(raw + 20));
            Assert.Equal("3b8f8001804f0ca000000306030001000000006a", new ReadOnlySpan<byte>(raw + 28, *(int*)(raw + 24)).ToArray().ByteArrayToString());
            Assert.Equal(20u, reader.getCard().getAtrLen());

            // A 7-byte command. length goes in as the size of the receive buffer and comes back as
            // the number of bytes written.
            byte[] apdu = "00a40400023f00".StringToByteArray();
            byte[] answer = new byte[8];
            ushort length = 8;
            fixed (byte* send = apdu, receive = answer)
            {
                Assert.Equal(0u, reader.transmitCard(2, send, 7, receive, &length, 0));
                Assert.Equal("3f009000", new ReadOnlySpan<byte>(receive, length).ToArray().ByteArrayToString());
                // With room for only 3 bytes, the 4-byte answer does not fit: transmitCard returns
                // an error code and sets length to the 4 bytes needed.
                length = 3;
                Assert.Equal(0x80100008u, reader.transmitCard(2, send, 7, receive, &length, 0));
                Assert.Equal(4, length);
                // scardControl with the same buffers returns a different error code instead of an
                // answer.
                Assert.Equal(0x80100022u, reader.scardControl(0, send, 7, receive, &length));
            }

            // Reset and negotiation keep the card powered; shutdown drops the link, and the state
            // goes back to absent.
            Assert.True(reader.resetCard());
            Assert.True(reader.negotiateCard());
            Assert.True(reader.getCard().poweredUp);
            Assert.True(reader.shutdown());
            reader.getCurrentStatus(&state, true);
            Assert.Equal(SCARD_ABSENT, state);
        }

        [Fact]
        public void Idle_timer_drops_the_link_and_startup_connects_again()
        {
            CardSessionTests.Pair("Alpha", "0");
            // The timeout is set only around the constructor and restored at once, so the test
            // relies on the reader taking the value when it is built; readers made later get 45000
            // ms.
            CSCardReader.defaultAutoDisconnectTimeout = 300;
            CSCardReader reader = new BLEReader("Alpha");
            CSCardReader.defaultAutoDisconnectTimeout = 45000;
            try
            {
                reader.startup();
                reader.powerCard();
                // The sleep is three times the 300 ms timeout, so the idle timer has fired: the
                // link is gone and the card is unpowered.
                Thread.Sleep(900);
                Assert.False(reader.verifyTagPresent());
                Assert.False(reader.getCard().poweredUp);

                // Calling startup after the drop links again.
                reader.startup();
                Assert.True(reader.verifyTagPresent());
            }
            finally
            {
                reader.Dispose();
            }
        }

        [Fact]
        public void Transactions_and_locks_hold_until_released()
        {
            File.WriteAllText(TestEnvironment.SettingsFile, "Omega;1;3b00;0100;0\n");
            // Built directly from the settings row, with no scan.
            CSCardReader reader = new BLEReader("Omega");
            CSCardCard card = new CSCardCard(reader, new ATR("3b00"));
            bool already;

            // The first acquire takes the transaction mutex named after the reader; a second
            // acquire on the same card reports already.
            Assert.True(card.acquireReader(&already));
            Assert.False(already);
            Assert.True(card.acquireReader(&already));
            Assert.True(already);
            // Another thread cannot take the transaction mutex while the card holds it.
            Assert.False(FreeElsewhere("evrodex.transaction.Omega"));
            CSCardCard copy = card.dupCard();
            Assert.False(copy.isReaderAcquired());
            // The duplicate does not inherit the acquisition, and its id is two past the
            // original's.
            Assert.Equal(card.getId() + 2, copy.getId());
            // One release frees the mutex after two acquires, so the second acquire did not add a
            // count.
            Assert.True(card.releaseReader());
            Assert.True(FreeElsewhere("evrodex.transaction.Omega"));

            // CSCardReaderLocker holds the evrodex.reader mutex for its using scope only.
            using (new CSCardReaderLocker(reader))
            {
                Assert.False(FreeElsewhere("evrodex.reader.Omega"));
            }
            Assert.True(FreeElsewhere("evrodex.reader.Omega"));

            // RAIINamedMutex takes a native char string, which is freed with Module1.free after
            // the mutex has been let go.
            sbyte* name = Module1.StringToCharPtr("evrodex.test.raii");
            using (new RAIINamedMutex(name))
            {
                Assert.False(FreeElsewhere("evrodex.test.raii"));
            }
            Module1.free(name);
            Assert.True(FreeElsewhere("evrodex.test.raii"));

            CSCardContext context = new CSCardContext();
            // The context locker blocks Lock on another thread until the locker is disposed.
            CSCardContextLocker contextLock = new CSCardContextLocker(context);
            Assert.False(GetsThrough(() => { context.Lock(); context.UnLock(); }));
            contextLock.Dispose();
            Assert.True(GetsThrough(() => { context.Lock(); context.UnLock(); }));

            // While one RAIICriticalSection is alive, no other thread can finish constructing
            // another one.
            RAIICriticalSection section = new RAIICriticalSection();
            Assert.False(GetsThrough(() => new RAIICriticalSection().Dispose()));
            section.Dispose();
            Assert.True(GetsThrough(() => new RAIICriticalSection().Dispose()));
            reader.Dispose();
        }

        [Fact]
        public void Supported_protocols_come_from_the_atr_td_bytes()
        {
            CSCardReader reader = null;
            // The results are PC/SC protocol masks, 1 for T=0, 2 for T=1 and 3 for both, worked
            // out from the ATR. A null reader is enough for this check.
            Assert.Equal(1u, new CSCardCard(reader, new ATR("3b00")).getSupportedProtocols());
            Assert.Equal(1u, new CSCardCard(reader, new ATR("3b6800000073c84013009000")).getSupportedProtocols());
            Assert.Equal(3u, new CSCardCard(reader, new ATR("3b8f8001804f0ca000000306030001000000006a")).getSupportedProtocols());
            Assert.Equal(2u, new CSCardCard(reader, new ATR("3b81810101")).getSupportedProtocols());
            // An empty ATR marks the card as direct.
            Assert.True(new CSCardCard(reader, new ATR("")).direct);
        }

        [Fact]
        public void Trace_and_exceptions_keep_what_they_are_given()
        {
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            // The listener is removed right after the single log call, so only that message is
            // captured; LoggerClass.log prefixes its text with "e: ".
            Trace.Listeners.Add(listener);
            LoggerClass.log("card inserted");
            Trace.Listeners.Remove(listener);
            Assert.Contains("e: card inserted", trace.ToString());

            // The message, the inner exception and the nested exception all appear in ToString.
            e.ModuleLoadExceptionHandlerException error = new e.ModuleLoadExceptionHandlerException("load failed", new IOException("primary"), new InvalidOperationException("nested"));
            string text = error.ToString();
            Assert.Contains("load failed", text);
            Assert.Contains("System.IO.IOException: primary", text);
            Assert.Contains("System.InvalidOperationException: nested", text);

#pragma warning disable SYSLIB0050, SYSLIB0051
            SerializationInfo info = new SerializationInfo(typeof(e.ModuleLoadExceptionHandlerException), new FormatterConverter());
            error.GetObjectData(info, new StreamingContext());
            e.ModuleLoadExceptionHandlerException copy = (e.ModuleLoadExceptionHandlerException)Activator.CreateInstance(typeof(e.ModuleLoadExceptionHandlerException),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { info, new StreamingContext() }, null);
#pragma warning restore SYSLIB0050, SYSLIB0051
            // Both the nested and the inner exception survive the round trip.
            Assert.Equal("nested", copy.NestedException.Message);
            Assert.Equal("primary", copy.InnerException.Message);
        }
    }
}
