// Stand-in drive (stubs/DriveSimulator): its settings, read from environment variables or --NAME=value arguments.
using System;
using System.IO;

namespace DriveSimulator
{
    /// <summary>
    /// Settings of the stand-in drive. Each one is an environment variable, or the same name given
    /// as an argument "--NAME=value" (the argument wins): DRIVE_ADDRESS (default 127.0.0.1) and
    /// DRIVE_PORT (default 5001) for UDP and TCP, DRIVE_HARDWARE = Gold|SimplIQ|Titan (default
    /// Gold).
    /// </summary>
    public class SimulatorSettings
    {
        #region Properties

        /// <summary>
        /// Address the UDP and TCP links bind to.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Port of the UDP and TCP links; the CAN loopback uses Port + 1.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Hardware family as the drive names it in VR: "Gold", "SimplIQ" or "Titan".
        /// </summary>
        public string Hardware { get; private set; }

        /// <summary>
        /// Folder the program runs in: COM7, COM8 and PnPDevices.txt appear here.
        /// </summary>
        public string WorkingFolder { get; private set; }

        #endregion

        #region Fields

        private readonly string[] _args;

        #endregion

        #region Constructors

        public SimulatorSettings(string[] args)
        {
            _args = args ?? new string[0];
            Address = Get("DRIVE_ADDRESS", "127.0.0.1");
            Port = int.Parse(Get("DRIVE_PORT", "5001"));
            Hardware = NormaliseHardware(Get("DRIVE_HARDWARE", "Gold"));
            WorkingFolder = Directory.GetCurrentDirectory();
        }

        #endregion

        #region Functions

        /// <summary>
        /// The value of a setting: the argument "--NAME=value" if given, else the environment
        /// variable NAME, else the default.
        /// </summary>
        private string Get(string name, string defaultValue)
        {
            var prefix = "--" + name + "=";
            foreach (var arg in _args)
            {
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return arg.Substring(prefix.Length);
                }
            }
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private static string NormaliseHardware(string value)
        {
            if (value.Equals("Titan", StringComparison.OrdinalIgnoreCase))
            {
                return "Titan";
            }
            if (value.Equals("SimplIQ", StringComparison.OrdinalIgnoreCase))
            {
                return "SimplIQ";
            }
            if (value.Equals("Gold", StringComparison.OrdinalIgnoreCase))
            {
                return "Gold";
            }
            throw new ArgumentException("DRIVE_HARDWARE must be Gold, SimplIQ or Titan, not '" + value + "'");
        }

        #endregion
    }
}
