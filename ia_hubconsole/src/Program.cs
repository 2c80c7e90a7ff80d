/*
 * Starts a ZigbeeLib Controller, but first exits if another process has the same executable name.
 * Then it blocks reading keys until Q is pressed.
 */
using System;
using ZigbeeLib;

namespace ia_hubconsole
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            checkApplicationProcessInstances();

            Controller zigbBridge = new Controller();
            zigbBridge.Startup();

            ConsoleKeyInfo cki;

            // Other keys are read and ignored.
            do
            {
                cki = Console.ReadKey();
            } while (cki.Key != ConsoleKey.Q);
        }

        static void checkApplicationProcessInstances()
        {
            var runningProcess = System.Diagnostics.Process.GetCurrentProcess();
            var module = runningProcess.MainModule.ModuleName;
            string file = System.IO.Path.GetFileNameWithoutExtension(module);
            var runningProcesses = System.Diagnostics.Process.GetProcessesByName(file);
            // The list includes this process, so more than one means another instance exists.
            if (runningProcesses.Length > 1) {
                Console.WriteLine("La aplicacion ya esta corriendo");
                Environment.Exit(1);
            }
        }
    }
}
