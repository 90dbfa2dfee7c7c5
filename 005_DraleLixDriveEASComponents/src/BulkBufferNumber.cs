namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// A bulk buffer of a Titan drive. ReadBulkCommands asks WB[n+20] for its type list and
    /// WB[n+10] for its data.
    /// </summary>
    public enum BulkBufferNumber
    {
        Buffer0 = 0,
        Buffer1 = 1,
        Buffer2 = 2,
        Buffer3 = 3
    }
}
