namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The status of an upload or download operation. NOT_STARTED is the value before the
    /// operation starts; IN_PROGRESS and PROGRESS are other names for PROGRESSED.
    /// </summary>
    public enum OPERATION_STATUS
    {
        NOT_STARTED = 0,
        STARTED,
        PROGRESSED,
        FINISHED,
        FAILED,
        CANCELED,
        IN_PROGRESS = PROGRESSED,
        PROGRESS = PROGRESSED
    }
}
