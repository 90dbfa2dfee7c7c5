namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// The drive's hardware family.
    /// </summary>
    public enum DriveHardwareType
    {
        Gold,
        SimplIQ,
        Titan
    }
}
