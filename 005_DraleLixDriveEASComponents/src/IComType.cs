namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// A transport to the drive (UDP, TCP, serial, CAN): opens the link and moves commands and
    /// raw replies.
    /// </summary>
    public interface IComType
    {
        /// <summary>
        /// True while the link is open.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Opens the link described by comInfo; errorObj explains a failure.
        /// </summary>
        bool Connect(IDriveCommunicationInfo comInfo, out IDriveErrorObject errorObj);

        /// <summary>
        /// Closes the link.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Sends command + CR and returns the raw reply up to and including the first ';'.
        /// </summary>
        void SendCommand(string command, out string response, int timeout);

        /// <summary>
        /// Sends raw bytes and returns the raw reply up to and including the first ';'.
        /// </summary>
        bool SendBinary(byte[] data, int timeOut, out string response);

        /// <summary>
        /// Sends command + CR and reads SizeToRead raw bytes.
        /// </summary>
        bool ReadBinary(string command, uint SizeToRead, int TimeOut, out byte[] Data);

        /// <summary>
        /// Sends command + CR and reads a raw reply whose length comes from its binary header.
        /// </summary>
        bool ReadBinaryBH(string command, uint sizeHeadersToRead, int timeOut, out byte[] data);
    }
}
