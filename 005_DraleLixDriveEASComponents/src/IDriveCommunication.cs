using DraleLix.Drive.EASComponents.Personality;
using DraleLix.Drive.EASComponents.ProductInfo;
using DraleLix.Drive.EASComponents.Recording;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// A connection to one drive: connect, send text commands, exchange binary data and start
    /// upload/download operations.
    /// </summary>
    public interface IDriveCommunication : IUploadDownload
    {
        /// <summary>
        /// Stores the communication info and checks that it suits this kind of connection.
        /// </summary>
        bool InitCommunication(IDriveCommunicationInfo comInfo);

        /// <summary>
        /// The link settings.
        /// </summary>
        IDriveCommunicationInfo CommunicationInfo { get; }

        /// <summary>
        /// Product details of the connected drive, read from the drive on first access.
        /// </summary>
        IDriveProductInfo ProductInfo { get; }

        /// <summary>
        /// Opens the link; errorObj explains a failure.
        /// </summary>
        bool Connect(out IDriveErrorObject errorObj);

        /// <summary>
        /// Closes the link; false when it was not open.
        /// </summary>
        bool Disconnect();

        /// <summary>
        /// Sends a command and returns the value of the reply; throws DDLException on failure.
        /// </summary>
        void SendCommand(string command, out string response, int timeout);

        /// <summary>
        /// Sends a command; failures come back as false and an error object.
        /// </summary>
        bool SendCommandAnalizeError(string command, out string response, out IDriveErrorObject errorObj, int timeout);

        /// <summary>
        /// Sends raw data and reads the drive's acknowledgement.
        /// </summary>
        bool SendBinary(byte[] Data, int TimeOut, out SendDataResponseCode response);

        /// <summary>
        /// Sends a command and reads SizeToRead raw bytes of reply.
        /// </summary>
        bool ReadBinary(string command, uint SizeToRead, int TimeOut, out byte[] Data);

        /// <summary>
        /// Sends a command and reads a raw reply whose length is given by its binary header.
        /// </summary>
        bool ReadBinaryBH(string command, uint sizeHeaders, int timeOut, out byte[] data);

        /// <summary>
        /// The personality used to describe drive errors and parameters.
        /// </summary>
        DrivePersonalityModel PersonalityModel { get; set; }

        /// <summary>
        /// Loads the personality model from a personality file.
        /// </summary>
        bool CreatePersonalityModel(string personalityPath, out IDriveErrorObject errorObj);

        /// <summary>
        /// The recording object of this drive.
        /// </summary>
        IDriveRecording GetRecordingObject();
    }
}
