using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One temporary folder for the whole run: the readers file (STUB_BLE_READERS) and the settings
    /// (XDG_CONFIG_HOME), set before the first BTConfigManager call.
    /// </summary>
    internal static class TestEnvironment
    {
        internal const string Readers =
            "Alpha;A0A0A0A0A001;1;0;000102030405060708090A0B0C0D0E0F;3B8F8001804F0CA000000306030001000000006A\n" +
            "Beta;A0A0A0A0A002;1;1;F0E1D2C3B4A5968778695A4B3C2D1E0F;3B6800000073C84013009000\n" +
            "Gamma;A0A0A0A0A003;0;0;0F0E0D0C0B0A09080706050403020100;3B00\n";

        internal static string Folder;

        internal static string ReadersFile { get { return Path.Combine(Folder, "readers.conf"); } }

        internal static string SettingsFile { get { return Path.Combine(Folder, "evrodex", "ddna", "BTReader.conf"); } }

        /// <summary>
        /// The tests sleep on thread-pool threads, as do the runner's own waits; more threads
        /// from the start keep timer callbacks on time.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            ThreadPool.SetMinThreads(16, 16);
            Folder = Directory.CreateTempSubdirectory("evrodex-tests").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Environment.SetEnvironmentVariable("STUB_BLE_READERS", ReadersFile);
            WriteReaders(Readers);
        }

        /// <summary>Replaces the readers file in one move, so a reader of it never sees half a file.</summary>
        internal static void WriteReaders(string content)
        {
            string temp = ReadersFile + ".new";
            File.WriteAllText(temp, content);
            File.Move(temp, ReadersFile, true);
        }

        /// <summary>What the action writes to standard output, with standard input given.</summary>
        internal static string Console(Action action, string input = "")
        {
            TextWriter oldOut = System.Console.Out;
            TextReader oldIn = System.Console.In;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            System.Console.SetIn(new StringReader(input));
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(oldOut);
                System.Console.SetIn(oldIn);
            }
            return output.ToString();
        }
    }
}
