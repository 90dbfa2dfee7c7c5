namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// Only PartialUpload (UploadFromIndex) and UploadIndexesAbove read FromIndex and ToIndex, and
    /// both bounds are inclusive.
    /// </summary>
    public class ParametersFilter
    {
        public ParametersFilter(string name, ArrayFilterType filterType)
        {
            FromIndex = 0;
            ToIndex = 0;
            Name = name;
            FilterType = filterType;
        }

        public ParametersFilter(string name, ArrayFilterType filterType, int fromIndex, int toIndex) : this(name, filterType)
        {
            FromIndex = fromIndex;
            ToIndex = toIndex;
        }

        /// <summary>
        /// For UploadIndexesAbove: keeps the indexes above aboveIndex. ToIndex stays one below
        /// int.MaxValue so that ToIndex + 1 in the parameter count does not overflow.
        /// </summary>
        public ParametersFilter(string name, ArrayFilterType filterType, int aboveIndex) : this(name, filterType, aboveIndex + 1, int.MaxValue - 1)
        {
        }
        public string Name { get; set; }
        public ArrayFilterType FilterType { get; set; }
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
    }
}
