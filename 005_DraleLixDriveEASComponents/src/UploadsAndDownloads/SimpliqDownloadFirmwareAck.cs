namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The one-byte answer of a SimplIQ drive to a firmware record: 'A' to 'F' in member order.
    /// </summary>
    public enum SimpliqDownloadFirmwareAck
    {
        ACK,
        NACK,
        Load_Fail,
        FLASH_ERR,
        Load_State,
        Load_Finish
    }
}
