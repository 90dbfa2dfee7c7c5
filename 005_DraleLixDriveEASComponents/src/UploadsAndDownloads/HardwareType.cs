namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The board kinds a PAL section of a firmware file is meant for (not the drive family,
    /// which is DriveHardwareType).
    /// </summary>
    public enum HardwareType
    {
        SCORE,
        GCONA,
        GCONC,
        GCONE
    }
}
