namespace DraleLix.Drive.EASComponents.Recording
{
    /// <summary>
    /// The drive's recorder as the communication object hands it out: configure, start, poll and
    /// upload one recording.
    /// </summary>
    public interface IDriveRecording
    {
        /// <summary>
        /// Sends the signals, trigger, resolution and length of the setup to the drive.
        /// </summary>
        bool ConfigureRecording(RecordingSetup setup);

        /// <summary>
        /// Arms the recorder with the condition chosen by ConfigureRecording.
        /// </summary>
        bool StartRecording();

        /// <summary>
        /// Reads the recorder state from the drive's status register.
        /// </summary>
        RecordingStatus GetRecordingStatus();

        /// <summary>
        /// Reads every recorded signal from the drive.
        /// </summary>
        RecordingData UploadRecordingData();
    }
}
