namespace DraleLix.Drive.EASComponents.DriveCompiler
{
    /// <summary>
    /// Kind of a compile response: a parsed status line (Error, Warning, Info, Success for
    /// "Pass"), or a step of the run (Start, InProcess, Progress, Finish, always last).
    /// </summary>
    public enum ResponseType
    {
        Success,
        Error,
        Warning,
        Info,
        Message,
        Start,
        InProcess,
        Progress,
        Finish,

        Finished = Finish
    }
}
