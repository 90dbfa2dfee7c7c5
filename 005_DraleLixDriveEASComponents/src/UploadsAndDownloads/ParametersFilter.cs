namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// Only PartialUpload reads FromIndex and ToIndex, and both bounds are inclusive.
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
        public string Name { get; set; }
        public ArrayFilterType FilterType { get; set; }
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
    }
}
