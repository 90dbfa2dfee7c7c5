using System;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The operation model a caller receives from an upload or download request: it starts the
    /// operation and reports its status, description and progress through the events.
    /// </summary>
    public interface IUploadDownloadModel
    {
        /// <summary>
        /// Fired when the status becomes STARTED
        /// </summary>
        event EventHandler<EventArgs> OnStart;

        /// <summary>
        /// Fired on every progress step or description change
        /// </summary>
        event EventHandler<EventArgs> OnProgress;

        /// <summary>
        /// Fired when the status becomes FINISHED
        /// </summary>
        event EventHandler<EventArgs> OnFinish;

        /// <summary>
        /// Fired when the status becomes FAILED
        /// </summary>
        event EventHandler<EventArgs> OnFailed;

        /// <summary>
        /// Fired when the status becomes CANCELED
        /// </summary>
        event EventHandler<EventArgs> OnCancel;

        /// <summary>
        /// Starts the operation on a worker thread; false with errorObject when it cannot start
        /// </summary>
        bool Start(out IDriveErrorObject errorObject);

        /// <summary>
        /// The current status of the operation
        /// </summary>
        OPERATION_STATUS OperationStatus { get; }

        /// <summary>
        /// The current description of the operation
        /// </summary>
        string Description { get; }

        /// <summary>
        /// The progress in percent; -1 means the progress is not known
        /// </summary>
        int Percent { get; }

        /// <summary>
        /// The communication the operation runs on
        /// </summary>
        IDriveCommunication Communication { get; }

        /// <summary>
        /// The file the operation reads from or writes to
        /// </summary>
        string StorePath { get; }

        /// <summary>
        /// The kind of operation
        /// </summary>
        OPERATION_TYPE OperationType { get; }
    }
}
