using System.Collections.Generic;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// This class holds the operation model with parameters which is used by the
    /// Drive Parameters presentations that subscribe for progress status events
    /// </summary>
    public class ParametersUploadDownloadModel : UploadDownloadModel
    {
        /// <summary>
        /// Constructor for Parameters UploadDownloadModel
        /// </summary>
        /// <param name="type"></param>
        /// <param name="communication"></param>
        public ParametersUploadDownloadModel(OPERATION_TYPE type, IDriveCommunication communication)
            : base(type, communication)
        {
            // Counters start at 0. Parameters and FailedParameters are not created here and stay
            // null until assigned.
            ParametersCount = 0;
            ParametersRead = 0;
        }

        #region Data Methods

        /// <summary>
        /// Store the parameters count in the operation
        /// </summary>
        public int ParametersCount { get; internal set; }

        /// <summary>
        /// Store the parameters read in the operation
        /// </summary>
        public int ParametersRead { get; internal set; }
        #endregion

        /// <summary>
        /// A list to store all parameters which had been read successfuly
        /// </summary>
        public List<string> Parameters { get; internal set; }

        /// <summary>
        /// A list to store all parameters in which failed and the functions can't
        /// read their value
        /// </summary>
        public List<ParameterError> FailedParameters { get; internal set; }
    }

    /// <summary>
    /// A struct to store the parameter which cannot read by the drive parameters
    /// command properties and function
    /// The struct is used to store the error description related to errorCode along
    /// with the parameter name and error code
    /// </summary>
    public struct ParameterError
    {
        /// <summary>
        /// A default ParameterError has null name and text and ErrorCode 0, so an empty entry
        /// cannot be told apart from code 0 by the code alone.
        /// </summary>
        public string ParameterName;
        public int ErrorCode;
        public string Error;

        /// <summary>
        /// Contructor to create a failed parameter which is added to the operation
        /// </summary>
        /// <param name="parameterName"></param>
        /// <param name="errorCode"></param>
        /// <param name="error"></param>
        public ParameterError(string parameterName, int errorCode, string error)
        {
            ParameterName = parameterName;
            ErrorCode = errorCode;
            Error = error;
        }
    }
}
