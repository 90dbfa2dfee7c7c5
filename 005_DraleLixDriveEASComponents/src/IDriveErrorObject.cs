namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// An error reported by the drive (ErrorCode above 0) or by the library (LibraryErrorCode).
    /// </summary>
    public interface IDriveErrorObject
    {
        /// <summary>
        /// Drive error id.
        /// </summary>
        int ErrorCode { get; }

        /// <summary>
        /// Library error id.
        /// </summary>
        int LibraryErrorCode { get; }

        /// <summary>
        /// Drive error description.
        /// </summary>
        string ErrorDescription { get; }

        /// <summary>
        /// Library error description.
        /// </summary>
        string LibraryErrorDescription { get; }
    }
}
