namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// Severity of a CANException.
    /// </summary>
    public enum EXCEPTION_LEVEL
    {
    }
}
