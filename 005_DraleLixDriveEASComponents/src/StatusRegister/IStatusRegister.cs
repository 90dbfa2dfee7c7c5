namespace DraleLix.Drive.EASComponents.StatusRegister
{
    /// <summary>
    /// Decodes the drive's status register (the value of the "sr" reply).
    /// </summary>
    public interface IStatusRegister
    {
        /// <summary>
        /// Decodes the register value; false when it is not a number.
        /// </summary>
        bool AnalyzeRegister(string response);

        /// <summary>
        /// True while the servo (motor) is enabled.
        /// </summary>
        bool IsServoEnabled { get; }

        /// <summary>
        /// The recorder state.
        /// </summary>
        RecorderStatus RecorderStatus { get; }

        /// <summary>
        /// True while a user program runs.
        /// </summary>
        bool IsUserProgramRunning { get; }
    }
}
