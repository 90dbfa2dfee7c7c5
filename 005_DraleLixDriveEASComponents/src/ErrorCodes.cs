namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Library error codes of upload/download operations. They are int constants so that they
    /// pass straight to DriveErrorObject.CreateDriveLibraryErrorObject(int, string). Values other
    /// than NO_ERROR start at 1001, apart from the LibraryErrorCodes values.
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>
        /// No library error; also stored as the library code of drive errors.
        /// </summary>
        public const int NO_ERROR = 0;

        /// <summary>
        /// The operation model has no callbacks attached.
        /// </summary>
        public const int NO_CALLBACKS_IN_MODEL = 1001;

        /// <summary>
        /// The drive is in boot mode.
        /// </summary>
        public const int DRIVE_IN_BOOT_MODE = 1002;

        /// <summary>
        /// The status register reply could not be decoded.
        /// </summary>
        public const int UNABLE_TO_ANALYZE_STATUS_REGISTER = 1003;

        /// <summary>
        /// The operation was not run.
        /// </summary>
        public const int OPERATION_NOT_RUN = 1004;
    }
}
