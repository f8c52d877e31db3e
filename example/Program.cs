/*
 * Configures a SandboxManager from the SBIE_INI, SBIE_ROOT and SBIE_START environment variables
 * and attaches printing handlers to its events. It then calls RefreshAll three times: before the
 * start, after it, and after terminating, so the handlers print whatever each refresh raises.
 */
using System;
using System.Threading;
using SBAPINet;

namespace SBAPIExample {
    /// <summary>
    /// Lists the host's boxes, starts a program in one of them, then ends the box's processes,
    /// printing a line for each event on the way. Arguments: a box name and a program.
    /// </summary>
    class Program {
        static int Main(String[] args) {
            // Exit codes: 2 for a wrong argument count, 1 for an unknown box, and 0 otherwise,
            // even if the program failed to start.
            if(args.Length != 2) {
                Console.WriteLine("Usage: Example.exe BOXNAME PROGRAM");
                return 2;
            }

            var manager = new SandboxManager();
            manager.SandboxieIniPath = Environment.GetEnvironmentVariable("SBIE_INI");
            manager.SandboxRoot = Environment.GetEnvironmentVariable("SBIE_ROOT");
            manager.SandboxieCommandPath = Environment.GetEnvironmentVariable("SBIE_START");

            // Handlers are attached before the first RefreshAll, so events raised by that refresh
            // are printed too.
            manager.SandboxFound += box => Console.WriteLine("Box found: {0} at {1}", box.Name, box.FilePath);
            manager.ProcessStart += (box, process) => PrintProcess("started", box, process);
            manager.ProcessFound += (box, process) => PrintProcess("found", box, process);
            manager.ProcessRemoved += (box, process) => PrintProcess("removed", box, process);

            manager.RefreshAll();
            var sandbox = manager.FindSandbox(args[0]);
            if(sandbox == null) {
                Console.WriteLine("There is no box named {0}", args[0]);
                return 1;
            }

            if(sandbox.Start(args[1]) == null) Console.WriteLine("{0} did not start in {1}", args[1], sandbox.Name);
            manager.RefreshAll();

            sandbox.TerminateAllProcesses();
            // The one-second wait gives the ended processes time to exit before the final refresh.
            Thread.Sleep(1000);
            manager.RefreshAll();
            return 0;
        }

        static void PrintProcess(String what, Sandbox box, SandboxProcess process) {
            Console.WriteLine("Process {0} in {1}: pid {2}, {3}, session {4}", what, box.Name, process.ProcessId, process.Imagename, process.SessionId);
        }
    }
}
