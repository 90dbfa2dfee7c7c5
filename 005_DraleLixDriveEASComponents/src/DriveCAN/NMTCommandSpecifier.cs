namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// NMT command specifiers (byte 0 of an NMT frame).
    /// </summary>
    public enum NMTCommandSpecifier : byte
    {
        StartRemoteNode = 0x01,
        StopRemoteNode = 0x02,
        EnterPreOperational = 0x80,
        ResetNode = 0x81,
        ResetCommunication = 0x82
    }
}
