namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// The kind of link to the drive.
    /// </summary>
    public enum CommunicationType
    {
        UDP,
        TCP,
        USB,
        RS232,
        CAN
    }
}
