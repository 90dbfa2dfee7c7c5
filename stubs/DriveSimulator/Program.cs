// Stand-in drive (stubs/DriveSimulator): starts the stand-in drive's interpreter and links, runs until SIGINT/SIGTERM/SIGHUP, then cleans up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace DriveSimulator
{
    /// <summary>
    /// Entry point. Settings: see SimulatorSettings (DRIVE_ADDRESS, DRIVE_PORT, DRIVE_HARDWARE,
    /// DRIVE_BOOT, DRIVE_SERIAL_NUMBER), DRIVE_PERSONALITY (personality file, default
    /// Personality.xml beside the program) and DRIVE_TRACE (file that logs every command). Prints "DriveSimulator ready" once
    /// every link is open.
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
            var personality = settings.Get("DRIVE_PERSONALITY", Path.Combine(AppContext.BaseDirectory, "Personality.xml"));
            var interpreter = new DriveInterpreter(settings.Hardware, settings.BootMode, settings.SerialNumber, personality);
            // DRIVE_TRACE=<file>: every command and its reply is appended to that file.
            var trace = settings.Get("DRIVE_TRACE", "");
            if (trace.Length > 0)
            {
                var traceLock = new object();
                interpreter.Trace = (command, reply) =>
                {
                    lock (traceLock)
                    {
                        var shown = reply.Length > 200 ? reply.Substring(0, 200) + "...(" + reply.Length + " chars)" : reply;
                        File.AppendAllText(trace, DateTime.Now.ToString("HH:mm:ss.fff") + " " + Escape(command) + " -> " + Escape(shown) + "\n");
                    }
                };
            }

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
                foreach (var type in LinkTypes())
                {
                    var link = (IDriveLink)Activator.CreateInstance(type, interpreter, settings);
                    links.Add(link);
                    Console.WriteLine("DriveSimulator: " + link.Start());
                }
                Console.WriteLine("DriveSimulator ready (VR " + settings.Hardware + " " + DriveInterpreter.FirmwareVersion + (settings.BootMode ? " Boot" : "") + ")");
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

        private static string Escape(string text)
        {
            var escaped = new System.Text.StringBuilder();
            foreach (var c in text)
            {
                if (c < 32 || c > 126)
                {
                    escaped.Append("\\x").Append(((int)c).ToString("X2"));
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Every IDriveLink of this assembly with a (DriveInterpreter, SimulatorSettings)
        /// constructor, in name order (so a link added in its own file starts with the others).
        /// </summary>
        public static IEnumerable<Type> LinkTypes()
        {
            return Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => typeof(IDriveLink).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface
                    && t.GetConstructor(new[] { typeof(DriveInterpreter), typeof(SimulatorSettings) }) != null)
                .OrderBy(t => t.Name, StringComparer.Ordinal);
        }

        #endregion
    }
}
