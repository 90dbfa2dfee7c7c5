namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// Whether the communication parameters (PP and AA) of a text parameter file are kept on the
    /// drive. NoRetain, the default, sends them like any other line.
    /// </summary>
    public enum DownloadComTxtParamsType
    {
        NoRetain = 0,
        Retain
    }
}
