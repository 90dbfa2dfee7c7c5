namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// NMT command specifiers (byte 0 of an NMT frame).
    /// </summary>
    public enum NMTCommandSpecifier : byte
    {
        StartRemoteNode = 0x01,
        ResetCommunication = 0x82
    }
}
