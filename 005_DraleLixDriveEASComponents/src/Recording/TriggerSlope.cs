namespace DraleLix.Drive.EASComponents.Recording
{
    /// <summary>
    /// Edge of an analog trigger. The value is the drive's trigger code, sent as RP[3] (the codes
    /// 1 to 3 are this library's choice; see TriggerSetupType for the other codes).
    /// </summary>
    public enum TriggerSlope
    {
        /// <summary>Fires when the signal rises above High.</summary>
        Positive = 1,
        /// <summary>Fires when the signal falls below Low.</summary>
        Negative = 2,
        /// <summary>Fires when the signal leaves the window Low to High.</summary>
        Window = 3,

        Rising = Positive
    }
}
