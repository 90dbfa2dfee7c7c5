namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// How a command travels on the bus.
    /// </summary>
    public enum DATA_OBJECT_ACCESS
    {
        /// <summary>
        /// Read an object by SDO upload.
        /// </summary>
        SDO_UPLOAD,
        /// <summary>
        /// Write the command text to an object by SDO download.
        /// </summary>
        SDO_DOWNLOAD,
        /// <summary>
        /// Binary interpreter on PDO2.
        /// </summary>
        PDO_COMMAND,
        /// <summary>
        /// Text interpreter reached by SDO (the OS command object).
        /// </summary>
        OS_COMMAND
    }
}
