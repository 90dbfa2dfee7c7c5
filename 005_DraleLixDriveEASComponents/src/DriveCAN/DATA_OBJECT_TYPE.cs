namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// The data type of an object-dictionary entry.
    /// </summary>
    public enum DATA_OBJECT_TYPE
    {
        VisibleString,
        Record
    }
}
