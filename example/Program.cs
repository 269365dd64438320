/*
 * Runs one help-package call chosen by the first of exactly three command-line arguments and
 * returns 0 after it, or prints the usage and returns 1.
 */
using System;
using System.Diagnostics;

using PckgWorker = ATI.ACE.PCKGHLP.Foundation.Private.PckgWorker;

namespace ATI.ACE.PCKGHLP.Foundation.Example
{
    /// <summary>
    /// Calls the library from the command line; logged errors are written to the console.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Added before any call, so errors the library logs through Trace reach the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            // Any other argument count maps to null and so falls to the usage branch.
            switch (args.Length == 3 ? args[0] : null)
            {
                case "create":
                    PckgWorker.CreateFile(args[1], args[2], null);
                    return 0;
                case "open":
                    PckgWorker.OpenFile(args[1], args[2], null);
                    return 0;
                case "prepare":
                    // The one folder serves as both the language and the English package location,
                    // with no progress window.
                    PckgWorker.PrepareHelpFiles(args[1], false, null, args[2], args[2]);
                    return 0;
                case "show":
                    PckgWorker.ShowHelp(args[1], args[2]);
                    return 0;
                default:
                    Console.Error.WriteLine("usage: Example.exe create <folder> <package> | open <package> <folder>"
                        + " | prepare <language> <package folder> | show <page> <language>");
                    return 1;
            }
        }
    }
}
