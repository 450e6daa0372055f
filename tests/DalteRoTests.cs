/*
 * Drives the pairing tool two ways: through the program's entry point, with arguments or scripted
 * standard input, and through a BLEOperations instance whose execute returns an error code. The
 * stub readers come from TestEnvironment.Readers, and paired rows land in
 * TestEnvironment.SettingsFile. Other tests share both files. A test that changes the readers file
 * therefore restores it, and both pairing tests start with reset.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DalteRo;
using Xunit;

namespace Tests
{
    /// <summary>The pairing tool's jobs, through MainProgram and BLEOperations as the program joins them.</summary>
    public class DalteRoTests
    {
        /// <summary>
        /// Calls the assembly's entry point as if it were started with args, feeds input as
        /// standard input, and returns all that was written to standard output.
        /// </summary>
        private static string RunMain(string input, params string[] args)
        {
            return TestEnvironment.Console(() => typeof(BLEOperations).Assembly.EntryPoint.Invoke(null, new object[] { args }), input);
        }

        /// <summary>
        /// Console takes an Action, so execute's return code comes out through the captured err.
        /// The returned text is only what execute printed: the OK or KO line and the # that the
        /// main program adds do not appear in it.
        /// </summary>
        private static string Run(BLEOperations ops, string operation, string argument, out int result)
        {
            int err = 0;
            string output = TestEnvironment.Console(() => err = ops.execute(operation, argument));
            result = err;
            return output;
        }

        /// <summary>
        /// Shortcut for when only the code matters; the printed text is dropped.
        /// </summary>
        private static int Run(BLEOperations ops, string operation, string argument = "")
        {
            Run(ops, operation, argument, out int result);
            return result;
        }

        [Fact]
        public void Interactive_session_answers_each_command_then_quits()
        {
            // Four lines of input: info, an unknown word, a valid set_api_key, and q to end the
            // loop.
            string output = RunMain("info\nbogus\nset_api_key 1\nq\n");

            string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // SkipWhile drops anything printed before the command list. Each answer ends with #:
            // info lists the command names and then OK, the unknown word gets KO:1 (with no space,
            // unlike the batch form's KO: 3), set_api_key gets OK, and one more # closes the run
            // after q.
            Assert.Equal(new[] { "start_scan", "stop_scan", "list_paired", "list_scanned", "pair", "remove_device", "reset", "set_api_key", "info", "OK", "#", "KO:1", "#", "OK", "#", "#" },
                lines.SkipWhile(l => l != "start_scan"));
        }

        [Fact]
        public void Scan_lists_readers_in_range_and_drops_one_taken_out()
        {
            // Each reader prints as n:name|a:address|p:flag. The address is the decimal value of
            // the hex one in TestEnvironment.Readers, so A0A0A0A0A001 gives 176611750092801. p is
            // True for Alpha, whose row has 1 in its third field, and False for Gamma, whose row
            // has 0.
            string batch = RunMain("", "list_scan", "1");
            Assert.Contains("n:Alpha|a:176611750092801|p:True", batch);
            Assert.Contains("n:Gamma|a:176611750092803|p:False", batch);
            Assert.EndsWith("OK\n#\n", batch);

            BLEOperations ops = new BLEOperations();
            try
            {
                Assert.Equal(0, Run(ops, "start_scan"));
                // Gives the running scan time to see the stub readers before listing.
                Thread.Sleep(1000);
                // The first line is the count, followed by one line per reader: here 3 and three
                // rows.
                string[] scanned = Run(ops, "list_scanned", "", out int result).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(0, result);
                Assert.Equal("3", scanned[0]);
                Assert.Equal(3, scanned.Length - 1);

                // Rewrites the readers file without Gamma's row; the 4.5 s wait lets the scan
                // notice that the reader is gone and drop it from the list.
                TestEnvironment.WriteReaders(string.Join("\n", TestEnvironment.Readers.Split('\n').Where(l => !l.StartsWith("Gamma"))));
                Thread.Sleep(4500);
                string after = Run(ops, "list_scanned", "", out result);
                Assert.StartsWith("2\n", after);
                Assert.DoesNotContain("Gamma", after);
            }
            finally
            {
                // Puts all three readers back and stops the scan even when an assertion fails,
                // since later tests read the same file.
                TestEnvironment.WriteReaders(TestEnvironment.Readers);
                Run(ops, "stop_scan");
            }
        }

        [Fact]
        public void Pairing_writes_the_readers_row_and_lists_it_under_its_key_type()
        {
            BLEOperations ops = new BLEOperations();
            // Empties the settings file so the rows counted below are only the two pairings made
            // here.
            Assert.Equal(0, Run(ops, "reset"));

            // The batch form pairs Alpha under key type 0 with no start_scan beforehand.
            Assert.Equal("OK\n#\n", RunMain("", "pair", "Alpha", "0", "5"));

            Assert.Equal(0, Run(ops, "set_api_key", "1"));
            Assert.Equal(0, Run(ops, "start_scan"));
            Thread.Sleep(1000);
            // Beta's row carries key type 1, so it pairs only after set_api_key 1 on this
            // instance.
            Assert.Equal(0, Run(ops, "pair", "Beta"));
            Run(ops, "stop_scan");

            // Each pairing appends one row: name;decimal address;ATR as lowercase hex;a
            // 34-character field;key type.
            string[] rows = File.ReadAllLines(TestEnvironment.SettingsFile);
            Assert.Equal(2, rows.Length);
            string[] alpha = rows[0].Split(';');
            Assert.Equal(new[] { "Alpha", "176611750092801", "3b8f8001804f0ca000000306030001000000006a" }, alpha.Take(3));
            Assert.Equal(34, alpha[3].Length);
            Assert.Equal("0", alpha[4]);
            Assert.StartsWith("Beta;176611750092802;3b6800000073c84013009000;", rows[1]);
            Assert.EndsWith(";1", rows[1]);

            // Listing filters by key type. The batch form takes the type as an argument, while
            // execute with no argument uses the instance's type, set to 1 above, so only Beta
            // appears.
            Assert.Equal("1\nAlpha\nOK\n#\n", RunMain("", "list_paired", "0"));
            Assert.Equal("1\nBeta\n", Run(ops, "list_paired", "", out int result));
        }

        [Fact]
        public void Pairing_is_refused_out_of_pairing_mode_and_under_the_other_key_type()
        {
            BLEOperations ops = new BLEOperations();
            Assert.Equal(0, Run(ops, "reset"));
            Assert.Equal(0, Run(ops, "start_scan"));
            Thread.Sleep(1000);
            // Gamma is in range but has 0 in its third field, Beta's key type is not this
            // instance's, and Nobody is not in the readers file; all three return 2.
            Assert.Equal(2, Run(ops, "pair", "Gamma"));
            Assert.Equal(2, Run(ops, "pair", "Beta"));
            Assert.Equal(2, Run(ops, "pair", "Nobody"));
            Run(ops, "stop_scan");
            // With the scan stopped, Alpha, which can otherwise be paired, is refused as well.
            Assert.Equal(2, Run(ops, "pair", "Alpha"));
            // The batch form reports its own code, 3 here, as KO: 3 followed by #.
            Assert.Equal("KO: 3\n#\n", RunMain("", "pair", "Gamma", "0", "2"));
            // None of the refused attempts wrote a row.
            Assert.Empty(File.ReadAllText(TestEnvironment.SettingsFile));
        }

        [Fact]
        public void Key_type_takes_only_0_or_1()
        {
            BLEOperations ops = new BLEOperations();
            Assert.Equal(0, Run(ops, "set_api_key", "0"));
            Assert.Equal(0, Run(ops, "set_api_key", "1"));
            // Any key type other than 0 or 1 returns 5, and batch list_paired reports the same 5
            // for 7.
            Assert.Equal(5, Run(ops, "set_api_key", "2"));
            Assert.Equal("KO: 5\n#\n", RunMain("", "list_paired", "7"));
        }

        [Fact]
        public void Remove_drops_one_reader_and_reset_empties_the_list()
        {
            // Three rows written straight to the settings file, each ending in a newline.
            File.WriteAllText(TestEnvironment.SettingsFile, "Alpha;1;3b00;0100;0\nBeta;2;3b00;0200;1\nGamma;3;3b00;0300;0\n");
            BLEOperations ops = new BLEOperations();

            // Only Alpha's row goes; the other rows keep their order, their text and their
            // trailing newlines.
            Assert.Equal(0, Run(ops, "remove_device", "Alpha"));
            Assert.Equal("Beta;2;3b00;0200;1\nGamma;3;3b00;0300;0\n", File.ReadAllText(TestEnvironment.SettingsFile));

            Assert.Equal(0, Run(ops, "reset"));
            // reset leaves the file in place but empty.
            Assert.Empty(File.ReadAllText(TestEnvironment.SettingsFile));
        }
    }
}
