namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// The CAN interface that reaches the bus.
    /// </summary>
    public enum CANBoardManufacturer
    {
        /// <summary>
        /// A Kvaser board on this computer (canlib).
        /// </summary>
        Kvaser,
        /// <summary>
        /// An IXXAT board on this computer.
        /// </summary>
        IXXAT,
        /// <summary>
        /// A GMAS motion controller reached over Ethernet.
        /// </summary>
        GMAS
    }
}
