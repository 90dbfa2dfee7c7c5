namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Errors raised by the library itself. EnumHelper.GetDescription gives the text of each
    /// member from Properties.LibraryErrorDescriptions ("LibraryErrorCodes_" + member name).
    /// </summary>
    public enum LibraryErrorCodes
    {
        NoLibError = 0,
        GeneralError,
        BadCommand,
        EmptyCommand,
        NoConnection,
        TimeoutError,
        ConnectionError,
        SocketException,
        ObjectDisposedException,
        ResponseFormatException,
        UnknownDriveError,
        WrongDriveState,
        WrongInput,
        NoCallbacks,
        DriveInBootMode,
        CompileImagePathNotValid,
        CompilePersonalityFileNotFound,
        CompileProgramNotValid,
        CompilerFolderNotValid,
        COMM_SEND_ERROR,
        ClassParameterNulll,
        CommunicationException,
        ERR_CommFailedOpenComm,
        ERR_CommInvalidSocketParam,
        PersonalityFileError,
        UnknownException
    }
}
