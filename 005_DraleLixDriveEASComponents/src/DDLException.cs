using System;
using DraleLix.Drive.EASComponents;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Represents an exception that is thrown by a Drive Communication or any Gallerex internal logic.
    /// </summary>
    public class DDLException : Exception
    {
        /// <summary>
        /// Immutable after construction; values only come from the static Throw methods.
        /// </summary>
        private IDriveCommunication _sender;
        private Exception _coreException;
        private string _cmd;
        private string _response;
        private int _errCode;
        private int _libErrorCode;
        private string _libErrorDescription;
        private string _errorDescription;

        public IDriveCommunication Sender
        {
            get { return _sender; }
        }

        public Exception CoreException
        {
            get { return _coreException; }
        }

        /// <summary>
        /// Get command sent to the drive, no matter if failed or succeeded, in raw text form.
        /// </summary>
        public string Command
        {
            get { return _cmd; }
        }

        /// <summary>
        /// Get response string from drive, if any sent or succeeded.
        /// </summary>
        public string Response
        {
            get { return _response; }
        }

        /// <summary>
        /// In case the drive has sent an error code.
        /// </summary>
        public int ErrorCode
        {
            get { return _errCode; }
        }

        /// <summary>
        /// Error code of the library - used at the throwing itself.
        /// </summary>
        public int LibraryErrorCode
        {
            get { return _libErrorCode; }
        }

        /// <summary>
        /// Description of the library's error - used at the throwing itself. Doesn't contain the drive
        /// error description if ErrorCode is not 0.
        /// </summary>
        public string LibraryErrorDescription
        {
            get { return _libErrorDescription; }
        }

        public string ErrorDescription
        {
            get { return _errorDescription; }
        }

        /// <summary>
        /// Initializes a new instance of the DDLException class with a specified error code and custom error drscription.
        /// </summary>
        private DDLException(IDriveCommunication sender, Exception core, string command, string response, int errCode,
                             string errDescription, int libErrCode, string libErrDescription)
        {
            _sender = sender;
            _coreException = core;
            _cmd = command;
            _response = response;
            _errCode = errCode;
            _errorDescription = errDescription;
            _libErrorCode = libErrCode;
            _libErrorDescription = libErrDescription;
        }

        /// <summary>
        /// Initializes a new instance of the DDLException class with a specified error code and default error drscription.
        /// </summary>
        private DDLException(IDriveCommunication sender, Exception core, string command, string response, int errCode, int libErrCode)
        {
            _sender = sender;
            _coreException = core;
            _cmd = command;
            _response = response;
            _errCode = errCode;
            _libErrorCode = libErrCode;
        }

        /// <summary>
        /// Create and throw new DDLException.
        /// </summary>
        public static void Throw(IDriveCommunication sender, Exception core, string command, string response, int errCode,
                             string errDescription, int libErrCode, string libErrDescription)
        {
            throw new DDLException(sender, core, command, response, errCode, errDescription, libErrCode, libErrDescription);
        }

        /// <summary>
        /// Create and throw new DDLException.
        /// </summary>
        public static void Throw(IDriveCommunication sender, Exception core, string command, string response, int errCode, int libErrCode)
        {
            // The drive description is empty and the library description comes from the enum's
            // description for libErrCode.
            throw new DDLException(sender, core, command, response, errCode, string.Empty, libErrCode, EnumHelper.GetDescription((LibraryErrorCodes)libErrCode));
        }

        /// <summary>
        /// For library-only failures: there is no inner exception or response, and ErrorCode is -1
        /// to mark that the drive sent no error.
        /// </summary>
        public static void Throw(IDriveCommunication sender, string command, LibraryErrorCodes libErrCode)
        {
            Throw(sender, null, command, string.Empty, -1, string.Empty, (int)libErrCode, EnumHelper.GetDescription(libErrCode));
        }
    }
}
