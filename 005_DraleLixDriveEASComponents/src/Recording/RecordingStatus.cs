namespace DraleLix.Drive.EASComponents.Recording
{
    /// <summary>
    /// Recorder state, from bits 16 and 17 of the status register. The second set of names are
    /// the same states under the names the programs use.
    /// </summary>
    public enum RecordingStatus
    {
        /// <summary>Bits 16 and 17 clear: recorder idle or stopped.</summary>
        ROff,
        /// <summary>Bit 16 set, bit 17 clear: waiting for the trigger.</summary>
        RWait,
        /// <summary>Bits 16 and 17 set: recording.</summary>
        RProgress,
        /// <summary>Bit 16 clear, bit 17 set: recording finished, data ready.</summary>
        REnd,

        Stopped = ROff,
        WaitingForTrigger = RWait,
        InRecording = RProgress,
        Completed = REnd
    }
}
