namespace DraleLix.Drive.EASComponents.Recording
{
    /// <summary>
    /// Type ids of recorder signals, as the second field of a Vectors.ini row gives them
    /// (RecordingSignalSetup.SignalType is that int).
    /// </summary>
    public static class SignalType
    {
        /// <summary>
        /// A signal computed inside the drive; its analog trigger levels go through FT[1] and
        /// FT[2]. The id 1 is this library's choice.
        /// </summary>
        public const int InternalVariable = 1;
    }
}
