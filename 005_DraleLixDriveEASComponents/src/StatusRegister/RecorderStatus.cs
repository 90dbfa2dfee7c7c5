namespace DraleLix.Drive.EASComponents.StatusRegister
{
    /// <summary>
    /// Recorder state held in bits 16-17 of the status register.
    /// </summary>
    public enum RecorderStatus
    {
        /// <summary>Bits 16,17 = 0,0: not recording.</summary>
        Idle,
        /// <summary>Bits 16,17 = 1,0: armed, waiting for the trigger.</summary>
        WatingForTrigger,
        /// <summary>Bits 16,17 = 1,1: recording.</summary>
        Active,
        /// <summary>Bits 16,17 = 0,1: finished, data ready.</summary>
        Finished
    }
}
