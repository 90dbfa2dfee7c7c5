namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// How an array is filtered when the text parameters are uploaded. UploadFromIndex is another
    /// name for PartialUpload (indexes FromIndex..ToIndex); UploadIndexesAbove keeps only the
    /// indexes above the given one.
    /// </summary>
    public enum ArrayFilterType
    {
        FullUpload,
        DoNotUpload,
        PartialUpload,
        UploadIndexesAbove,
        UploadFromIndex = PartialUpload
    }
}
