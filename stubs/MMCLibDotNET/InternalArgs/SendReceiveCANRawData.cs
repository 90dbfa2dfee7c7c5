// Stand-in for the GMAS MMC library's raw CAN reply argument (SendReceiveCANRawData): only the members CANBusGMAS reads.
namespace GallerexMotionControl.GMAS.EASComponents.MMCLibDotNET.InternalArgs
{
    /// <summary>
    /// The node's reply to a raw CAN frame.
    /// </summary>
    public class SendReceiveCANRawData
    {
        /// <summary>
        /// Reply data (8 bytes).
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Number of valid bytes in Data.
        /// </summary>
        public int DataLength { get; set; }
    }
}
