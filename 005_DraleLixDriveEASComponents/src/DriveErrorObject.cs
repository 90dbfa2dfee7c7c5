using DraleLix.Drive.EASComponents;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Contains error objects that are received from the drive or a result of library error
    /// </summary>
    public class DriveErrorObject : IDriveErrorObject
    {
        private int _errorCode;
        private int _libraryErrorCode;
        private string _errorDescription;
        private string _libraryErrorDescription;

        /// <summary>
        /// Empty constructor of the DriveErrorObject object      
        /// </summary>
        public DriveErrorObject() 
        {             
        }

        /// <summary>
        /// Constructor of the DriveErrorObject object based on DDLException
        /// </summary>      
        /// <param name="exception"> Exception object</param>
        public DriveErrorObject(DDLException exception)
        {
            // Copies all four fields, so drive and library details both survive when the exception
            // carries both.
            ErrorCode = exception.ErrorCode;
            ErrorDescription = exception.ErrorDescription;
            LibraryErrorCode = exception.LibraryErrorCode;
            LibraryErrorDescription = exception.LibraryErrorDescription;
        }

        /// <summary>
        /// Create a DriveErrorObject from error code and description
        /// </summary>  
        /// <param name="errorCode">Drive error code</param>
        /// <param name="errorDescription"> Drive error description</param>  
        public static DriveErrorObject CreateDriveErrorObject(int errorCode, string errorDescription)
        {
            // Drive errors leave the library fields at 0 and an empty string, which is what
            // GetRelevantDescription uses to tell the two kinds apart.
            return new DriveErrorObject
                       {
                           ErrorCode = errorCode,
                           ErrorDescription = errorDescription,
                           LibraryErrorCode = ErrorCodes.NO_ERROR,
                           LibraryErrorDescription = string.Empty
                       };
        }    
        
        /// <summary>
        /// Create a DriveErrorObject from library error code and description
        /// </summary>  
        /// <param name="libraryErrorCode">EAS library error code</param>
        /// <param name="libraryErrorDescription">EAS library error description</param>  
        public static DriveErrorObject CreateDriveLibraryErrorObject(int libraryErrorCode, string libraryErrorDescription)
        {
            // Library errors set ErrorCode to 0, so GetRelevantDescription reports them as library
            // errors.
            return new DriveErrorObject
                       {
                           ErrorCode = 0,
                           ErrorDescription = string.Empty,
                           LibraryErrorCode = libraryErrorCode,
                           LibraryErrorDescription = libraryErrorDescription
                       };
        }

        /// <summary>
        /// Create a DriveErrorObject from library error code and description
        /// </summary>  
        /// <param name="libraryErrorCode">EAS library error code</param>  
        public static DriveErrorObject CreateDriveLibraryErrorObject(LibraryErrorCodes libraryErrorCode)
        {
            // The description comes from the enum member's description, so callers need not pass
            // text.
            return new DriveErrorObject
                       {
                           ErrorCode = 0,
                           ErrorDescription = string.Empty,
                           LibraryErrorCode = (int)libraryErrorCode,
                           LibraryErrorDescription = EnumHelper.GetDescription(libraryErrorCode)
                       };
        }

        /// <summary>
        /// Drive error id
        /// </summary>
        public int ErrorCode
        {
            get { return _errorCode; }
            internal set
            {
                _errorCode = value;
            }
        }

        /// <summary>
        /// Library error id
        /// </summary>
        public int LibraryErrorCode
        {
            get { return _libraryErrorCode; }
            internal set { _libraryErrorCode = value; }
        }

        /// <summary>
        /// Drive error description
        /// </summary>
        public string ErrorDescription
        {
            get { return _errorDescription; }
            internal set
            {
                _errorDescription = value;
            }
        }

        /// <summary>
        /// Library error description
        /// </summary>
        public string LibraryErrorDescription
        {
            get { return _libraryErrorDescription; }
            internal set { _libraryErrorDescription = value; }
        }                 

        /// <summary>
        /// This method is cutting the error through the function: 
        /// Drive error code, drive error description, library error code, library error description.
        /// </summary>
        public string FullString()
        {
            // Always prints all four fields, even the unset ones, so 0 or empty values show up in
            // the text.
            return "Drive error code: " + ErrorCode + ", drive error description: " + ErrorDescription + ", library error code: " + LibraryErrorCode + ", library error description: " + LibraryErrorDescription;
        }

        /// <summary>
        /// This method is cutting the error through the relevant information.
        /// </summary>
        public string GetRelevantDescription()
        {
            // Only a positive ErrorCode counts as a drive error; 0 or negative falls through to
            // the library branch.
            if (ErrorCode > 0)
            {
                if (string.IsNullOrWhiteSpace(ErrorDescription))
                {
                    return string.Format("Drive error {0}", ErrorCode);
                }
                else
                {
                    return string.Format("Drive error {0}: {1}", ErrorCode, ErrorDescription);
                }
            }
            else
            {
                // With no library text stored, the numeric code is cast back to the enum to look
                // up its description; a code with no enum member has no named description.
                if (string.IsNullOrWhiteSpace(LibraryErrorDescription))
                {
                    // For example, code 0 with no descriptions reports "0", as no member has that
                    // value.
                    return "Library Error: " + EnumHelper.GetDescription((LibraryErrorCodes)LibraryErrorCode);
                }
                else
                {
                    return "Library Error: " + LibraryErrorDescription;
                }
            }
        }

        /// <summary>       
        /// returns a string representing the drive error object.       
        /// </summary>
        /// <returns>a string representing the error object</returns>
        public override string ToString()
        {                      
            return GetRelevantDescription();
        }
    }
}
