// Stand-in drive (stubs/DriveSimulator): the states of the simulated signal recorder.
namespace DriveSimulator
{
    /// <summary>
    /// Recorder state, shown in status register bits 16-17 (16 = 1, 17 = 0 waiting; both 1
    /// recording; 16 = 0, 17 = 1 ended with data; both 0 idle).
    /// </summary>
    public enum RecorderState
    {
        Idle = 0,
        Waiting = 1,
        Recording = 3,
        Ended = 2
    }
}
