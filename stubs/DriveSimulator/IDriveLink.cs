// Stand-in drive (stubs/DriveSimulator): one way into the stand-in drive (UDP, TCP, serial, CAN).
using System;

namespace DriveSimulator
{
    /// <summary>
    /// A link of the stand-in drive. Program starts every class of this assembly that implements
    /// it and has a constructor (DriveInterpreter, SimulatorSettings), and disposes it on exit.
    /// </summary>
    public interface IDriveLink : IDisposable
    {
        /// <summary>
        /// Opens the link and returns one line describing it (for the log).
        /// </summary>
        string Start();
    }
}
