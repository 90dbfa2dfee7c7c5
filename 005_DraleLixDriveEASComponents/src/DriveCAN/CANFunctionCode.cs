namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// CANopen function codes (bits 7..10 of the COB-ID), named from the node's point of view:
    /// _rx frames go to the drive, _tx frames come from it.
    /// </summary>
    public enum CANFunctionCode
    {
        /// <summary>
        /// Network management; the COB-ID is 0x000 whatever the node.
        /// </summary>
        NMT = 0x000,
        /// <summary>
        /// SYNC, which shares 0x080 with EMCY.
        /// </summary>
        SYNC = 0x080,
        PDO1_tx = 0x180,
        PDO1_rx = 0x200,
        PDO2_tx = 0x280,
        PDO2_rx = 0x300,
        PDO3_tx = 0x380,
        PDO3_rx = 0x400,
        PDO4_tx = 0x480,
        PDO4_rx = 0x500,
        /// <summary>
        /// SDO reply from the drive (0x580 + node).
        /// </summary>
        SDO_tx = 0x580,
        /// <summary>
        /// SDO request to the drive (0x600 + node).
        /// </summary>
        SDO_rx = 0x600
    }
}
