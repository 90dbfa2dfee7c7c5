namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// The bus operation that raised a CANException.
    /// </summary>
    public enum CAN_OP_TYPE
    {
    }
}
