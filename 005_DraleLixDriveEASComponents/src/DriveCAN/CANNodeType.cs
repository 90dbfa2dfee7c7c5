namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// The kind of drive on the node.
    /// </summary>
    public enum CANNodeType
    {
        /// <summary>
        /// Gold drives (CiA 402).
        /// </summary>
        DS402 = 1,
        /// <summary>
        /// SimplIQ drives.
        /// </summary>
        SimplIQ = 2
    }
}
