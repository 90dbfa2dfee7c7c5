using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Upload and download operations; each returns a model to start and follow the operation,
    /// or null with errorObject set.
    /// </summary>
    public interface IUploadDownload
    {
        /// <summary>
        /// Uploads the personality file from the drive to path.
        /// </summary>
        IUploadDownloadModel UploadPersonality(string path, out IDriveErrorObject errorObject);

        /// <summary>
        /// Uploads the binary parameters from the drive to path.
        /// </summary>
        IUploadDownloadModel UploadBinParameters(string path, UploadBinSettings settings, out IDriveErrorObject errorObject);

        /// <summary>
        /// Uploads the parameters from the drive to a text file at path.
        /// </summary>
        IUploadDownloadModel UploadTxtParameters(string path, UploadTxtSettings settings, out IDriveErrorObject errorObject);

        /// <summary>
        /// Uploads the parameters from the drive to the text file named in settings.
        /// </summary>
        IUploadDownloadModel UploadTxtParameters(UploadTxtSettings settings, out IDriveErrorObject errorObject);

        /// <summary>
        /// Uploads the user program from the drive to path.
        /// </summary>
        IUploadDownloadModel UploadProgram(string path, out IDriveErrorObject errorObject);

        /// <summary>
        /// Downloads the firmware file at path to the drive.
        /// </summary>
        IUploadDownloadModel DownloadFirmware(string path, out IDriveErrorObject errorObject);

        /// <summary>
        /// Downloads the binary parameters file at path to the drive.
        /// </summary>
        IUploadDownloadModel DownloadBinParameters(string path, DownloadBinSettings settings, out IDriveErrorObject errorObject);

        /// <summary>
        /// Downloads the text parameters file at path to the drive.
        /// </summary>
        IUploadDownloadModel DownloadTxtParameters(string path, DownloadTxtSettings settings, out IDriveErrorObject errorObject);

        /// <summary>
        /// Downloads the user program image at path to the drive.
        /// </summary>
        IUploadDownloadModel DownloadProgram(string path, out IDriveErrorObject errorObject);

        /// <summary>
        /// Downloads the PAL file at path to the drive.
        /// </summary>
        IUploadDownloadModel DownloadPal(string path, PalSettings settings, out IDriveErrorObject errorObject);
    }
}
