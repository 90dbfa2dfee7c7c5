namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// Library error codes the download workers compare with IDriveErrorObject.LibraryErrorCode;
    /// the values are the matching LibraryErrorCodes numbers.
    /// </summary>
    public enum DRIVE_ERRORS
    {
        COMMUNICATION_ERROR = (int)LibraryErrorCodes.CommunicationException,
        UNEXPECTED_REPLY_FROM_DRIVE = (int)LibraryErrorCodes.ResponseFormatException
    }
}
