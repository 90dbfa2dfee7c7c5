namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Errors raised by the library itself. EnumHelper.GetDescription gives the text of each
    /// member from Properties.LibraryErrorDescriptions ("LibraryErrorCodes_" + member name).
    /// The numbers the library does not raise (0-2, 7, 8, 10-12, 14) have no member.
    /// </summary>
    public enum LibraryErrorCodes
    {
        EmptyCommand = 3,
        NoConnection,
        TimeoutError,
        ConnectionError,
        ResponseFormatException = 9,
        NoCallbacks = 13,
        CompileImagePathNotValid = 15,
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
