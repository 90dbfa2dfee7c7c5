namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The kind of an upload or download operation
    /// </summary>
    public enum OPERATION_TYPE
    {
        UNKNOWN,
        UPLOAD_PERSONALITY,
        UPLOAD_BIN_PARAMS,
        UPLOAD_TXT_PARAMS,
        UPLOAD_PROGRAM,
        DOWNLOAD_FW,
        DOWNLOAD_BIN_PARAMS,
        DOWNLOAD_TXT_PARAMS,
        DOWNLOAD_PROGRAM,
        DOWNLOAD_PAL
    }
}
