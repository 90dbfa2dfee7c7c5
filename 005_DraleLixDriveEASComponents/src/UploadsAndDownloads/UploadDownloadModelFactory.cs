using System;
using System.IO;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// Creates the operation model for an upload or download request after checking the path and
    /// the settings. Returns null with an error object when a check fails, so no worker is
    /// attached to a model that would fail on its thread.
    /// </summary>
    internal static class UploadDownloadModelFactory
    {
        #region Create Methods

        /// <summary>
        /// Creates a model for an operation that needs a file but no settings
        /// </summary>
        internal static IUploadDownloadModel CreateUploadDownloadModel(string path, OPERATION_TYPE type, IDriveCommunication communication, out IDriveErrorObject errorObject)
        {
            return CreateUploadDownloadModel(path, type, communication, null, out errorObject);
        }

        /// <summary>
        /// Creates a model for an operation that needs a file and settings. Operations whose
        /// settings are optional get default settings when null is given.
        /// </summary>
        internal static IUploadDownloadModel CreateUploadDownloadModel(string path, OPERATION_TYPE type, IDriveCommunication communication, object settings, out IDriveErrorObject errorObject)
        {
            if (!ValidatePath(path, IsUpload(type), out errorObject))
            {
                return null;
            }
            if (!ValidateSettings(type, communication, ref settings, out errorObject))
            {
                return null;
            }

            UploadDownloadModel model = NewModel(type, communication);
            model.StorePath = path;
            model.Settings = settings;
            return model;
        }

        /// <summary>
        /// Creates a model for a text parameters upload that writes no file; the uploaded lines
        /// are left in the model's Parameters.
        /// </summary>
        internal static IUploadDownloadModel CreateUploadDownloadModel(OPERATION_TYPE type, IDriveCommunication communication, UploadTxtSettings settings, out IDriveErrorObject errorObject)
        {
            object settingsObject = settings;
            if (!ValidateSettings(type, communication, ref settingsObject, out errorObject))
            {
                return null;
            }

            UploadDownloadModel model = NewModel(type, communication);
            model.StorePath = null;
            model.Settings = settingsObject;
            return model;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The text parameter operations get the model that holds the parameter lists
        /// </summary>
        private static UploadDownloadModel NewModel(OPERATION_TYPE type, IDriveCommunication communication)
        {
            if (type == OPERATION_TYPE.UPLOAD_TXT_PARAMS || type == OPERATION_TYPE.DOWNLOAD_TXT_PARAMS)
            {
                return new ParametersUploadDownloadModel(type, communication);
            }
            return new UploadDownloadModel(type, communication);
        }

        private static bool IsUpload(OPERATION_TYPE type)
        {
            switch (type)
            {
                case OPERATION_TYPE.UPLOAD_PERSONALITY:
                case OPERATION_TYPE.UPLOAD_BIN_PARAMS:
                case OPERATION_TYPE.UPLOAD_TXT_PARAMS:
                case OPERATION_TYPE.UPLOAD_PROGRAM:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// An upload needs an existing folder to write into; a download needs an existing file.
        /// </summary>
        private static bool ValidatePath(string path, bool isUpload, out IDriveErrorObject errorObject)
        {
            errorObject = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN, LibraryErrorDescriptions.EmptyFileName);
                return false;
            }
            string fullPath;
            string fileName;
            try
            {
                fullPath = Path.GetFullPath(path);
                fileName = Path.GetFileName(fullPath);
            }
            catch (Exception)
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN, LibraryErrorDescriptions.IllegalFileName);
                return false;
            }
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN, LibraryErrorDescriptions.IllegalFileName);
                return false;
            }

            if (isUpload)
            {
                string folder = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN, LibraryErrorDescriptions.FolderNotExist);
                    return false;
                }
                if (File.Exists(fullPath) && (File.GetAttributes(fullPath) & FileAttributes.ReadOnly) != 0)
                {
                    errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN, LibraryErrorDescriptions.NoPermissions);
                    return false;
                }
            }
            else if (!File.Exists(fullPath))
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN, LibraryErrorDescriptions.FileNotFound);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The callers pass the settings class each worker reads. Settings with only optional
        /// flags default to a new instance when null; PAL settings have no default. The text
        /// upload and a bin upload with FoE XML need a personality model.
        /// </summary>
        private static bool ValidateSettings(OPERATION_TYPE type, IDriveCommunication communication, ref object settings, out IDriveErrorObject errorObject)
        {
            errorObject = null;
            switch (type)
            {
                case OPERATION_TYPE.UPLOAD_BIN_PARAMS:
                    settings = settings ?? new UploadBinSettings();
                    break;
                case OPERATION_TYPE.UPLOAD_TXT_PARAMS:
                    settings = settings ?? new UploadTxtSettings();
                    break;
                case OPERATION_TYPE.DOWNLOAD_BIN_PARAMS:
                    settings = settings ?? new DownloadBinSettings();
                    break;
                case OPERATION_TYPE.DOWNLOAD_TXT_PARAMS:
                    settings = settings ?? new DownloadTxtSettings();
                    break;
                case OPERATION_TYPE.DOWNLOAD_PAL:
                    if (settings == null)
                    {
                        errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN, LibraryErrorDescriptions.IllegalObject);
                        return false;
                    }
                    break;
            }

            bool needsPersonality = type == OPERATION_TYPE.UPLOAD_TXT_PARAMS ||
                (type == OPERATION_TYPE.UPLOAD_BIN_PARAMS && (settings as UploadBinSettings).CreateFoEXml);
            if (needsPersonality && communication.PersonalityModel == null)
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN, LibraryErrorDescriptions.PersonalityIsNull);
                return false;
            }
            return true;
        }

        #endregion
    }
}
