using System.IO.Ports;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Port settings of a USB or RS232 link.
    /// </summary>
    public interface ISerialBaseInfo
    {
        /// <summary>
        /// COM port name.
        /// </summary>
        string ComPort { get; }

        /// <summary>
        /// The serial port speed; 0 for the default.
        /// </summary>
        uint Baudrate { get; }

        /// <summary>
        /// The parity-checking protocol.
        /// </summary>
        Parity Parity { get; }

        /// <summary>
        /// Number of stop bits.
        /// </summary>
        byte Stopbits { get; }

        /// <summary>
        /// Size of a serial byte.
        /// </summary>
        byte Bytesize { get; }
    }
}
