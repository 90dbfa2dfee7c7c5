namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The memory area a Titan upload command reads; the value is the command's first number.
    /// </summary>
    public enum TitanUploadTypes
    {
        TOCAndPersonality = 1
    }
}
