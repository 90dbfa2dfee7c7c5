namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// SDO client command specifiers (bits 5..7 of byte 0 of an SDO request).
    /// </summary>
    public enum ClientCommandSpecifier : byte
    {
        SegDomainDownload = 0,
        InitDomainDownload = 1,
        InitDomainUpload = 2,
        SegDomainUpload = 3,
        AbortDomainTransfer = 4
    }
}
