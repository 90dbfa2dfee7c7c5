// Stand-in drive (stubs/DriveSimulator): starts the stand-in drive's interpreter and links, runs until SIGINT/SIGTERM/SIGHUP, then cleans up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DriveSimulator
{
    /// <summary>
    /// Entry point. Settings: see SimulatorSettings (DRIVE_ADDRESS, DRIVE_PORT, DRIVE_HARDWARE).
    /// Prints "DriveSimulator ready" once every link is open.
    /// </summary>
    public static class Program
    {
        #region Functions

        public static int Main(string[] args)
        {
            SimulatorSettings settings;
            try
            {
                settings = new SimulatorSettings(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DriveSimulator: " + ex.Message);
                return 2;
            }
            var interpreter = new DriveInterpreter(settings.Hardware, Path.Combine(AppContext.BaseDirectory, "Personality.xml"));

            var stop = new ManualResetEventSlim();
            var registrations = new List<PosixSignalRegistration>();
            foreach (var signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGHUP })
            {
                registrations.Add(PosixSignalRegistration.Create(signal, context =>
                {
                    context.Cancel = true;
                    stop.Set();
                }));
            }

            var links = new List<IDriveLink>();
            var exitCode = 0;
            try
            {
                foreach (var link in new IDriveLink[] { new BulkAndMemoryCommands(interpreter), new CanNode(interpreter, settings),
                    new DownloadReceiver(interpreter), new SerialPorts(interpreter, settings), new TcpLink(interpreter, settings), new UdpLink(interpreter, settings) })
                {
                    links.Add(link);
                    Console.WriteLine("DriveSimulator: " + link.Start());
                }
                Console.WriteLine("DriveSimulator ready (VR " + settings.Hardware + " " + interpreter.FirmwareVersion + ")");
                stop.Wait();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DriveSimulator: " + ex.Message);
                exitCode = 1;
            }
            finally
            {
                for (var i = links.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        links[i].Dispose();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("DriveSimulator: " + ex.Message);
                    }
                }
                Console.WriteLine("DriveSimulator stopped");
            }
            return exitCode;
        }

        #endregion
    }
}
