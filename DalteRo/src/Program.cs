/*
 * Runs as a command-line front end. With arguments it runs one batch command; without arguments it
 * reads commands from stdin until "q". Each result is printed as OK or a KO line with the code,
 * then a "#" line. The process exit code is always 0.
 */
using System;

namespace DalteRo
{
    class MainProgram
    {
        static int interactive_tool()
        {
            // Holds the last command's code, which is returned but ignored by Main.
            int err = -1;
            BLEOperations ops = new BLEOperations();

            bool quit = false;
            while (!quit)
            {
                string prompt = Console.ReadLine();

                // At end of input ReadLine returns null. The loop then polls every 300 ms, so only
                // "q" ends the session.
                while (prompt == null)
                {
                    System.Threading.Thread.Sleep(300);
                    prompt = Console.ReadLine();
                }
                string operation = "";
                string argument = "";
                // Splits at the first space only: "pair a b" gives operation "pair" and argument
                // "a b". A leading space gives an empty, unrecognized operation.
                int first_white = prompt.IndexOf(' ');
                if (first_white == -1)
                {
                    operation = prompt;
                }
                else
                {
                    operation = prompt.Substring(0, first_white);
                    argument = prompt.Substring(first_white + 1);
                }

                if (operation == "q")
                {
                    quit = true;
                    break;
                }
                err = ops.execute(operation, argument);
                if (err == 0)
                {
                    Console.WriteLine("OK");
                }
                else
                {
                    Console.WriteLine($"KO:{err}");
                }
                Console.WriteLine("#");
            }
            return err;
        }

        static int batch_tool(string[] args)
        {
            BLEOperations ops = new BLEOperations();
            return ops.execute_batch(args);
        }

        static int Main(string[] args)
        {
            int err=-1;
            if (args.Length!= 0)
            {
                err = batch_tool(args);
                if(err==0)
                {
                    Console.WriteLine("OK");
                }
                else
                {
                    // Batch output has a space after the colon, while interactive output does not.
                    Console.WriteLine($"KO: {err}");
                }
            }
            else
            {
                interactive_tool();
            }
            // Also follows the "q" line, so every session ends with "#".
            Console.WriteLine("#");
            return 0;
        }
    }
}
