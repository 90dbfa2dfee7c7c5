using System;
using DraleLix.Drive.EASComponents.StatusRegister;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// This class holds the operation model which is used by the presentations 
    /// that subscribe for progress status events
    /// </summary>
    public class UploadDownloadModel : IUploadDownloadModel
    {
        private OPERATION_TYPE operationType;
        private string storePath;
        private OPERATION_STATUS operationStatus;
        private string description;
        private int percent;
        private IDriveCommunication communication;

        internal object Settings;
        internal bool cancelProcess;

        #region Events

        /// <summary>
        /// This event is the method to connect the presentation to the thread
        /// meaning no one can use this event also notice the internal scope
        /// </summary>
        internal event EventHandler StartWorker;

        /// <summary>
        /// The event gets off when calling this function it is invoked when
        /// it suppose to start this operation
        /// </summary>
        /// <param name="errorObject">
        /// The function returns false if it fails due to communication too busy
        /// or that the operation is currently on
        /// </param>
        /// <returns></returns>
        private bool ValidationBeforeStart(out IDriveErrorObject errorObject)
        {
            // OnCancel is not counted as a listener, so a model whose only subscriber is OnCancel
            // is rejected before the drive is queried.
            if (this.OnStart == null && this.OnProgress == null && this.OnFinish == null && this.OnFailed == null) //No one is listening...
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.NO_CALLBACKS_IN_MODEL,
                    LibraryErrorCodes.NoCallbacks.GetDescription());
                return false;
            }

            // In boot mode only UPLOAD_TXT_PARAMS may start; every other operation is refused
            // without sending anything to the drive.
            if (Communication.ProductInfo.BootMode) // Section 6.2.6.2.1 Failure message in documentation for operation during boot mode
            {
                if (OperationType == OPERATION_TYPE.UPLOAD_TXT_PARAMS)
                {
                    errorObject = null;
                    return true;
                }
                else
                {
                    errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.DRIVE_IN_BOOT_MODE,
                        LibraryErrorDescriptions.LibraryErrorCodes_DriveInBootMode);
                    return false;
                }
            }

            // UPLOAD_TXT_PARAMS skips the status register checks below, so it can start even while
            // the servo, recorder or user program is active.
            if (operationType == OPERATION_TYPE.UPLOAD_TXT_PARAMS)
            {
                errorObject = null;
                return true;
            }

            //Validate status
            string output;
            // When the "sr" query fails, errorObject is already filled by the call and is passed
            // back unchanged.
            if (!communication.SendCommandAnalizeError("sr", out output, out errorObject, 2000))
                return false;
            // The register parser is picked from the product info, so the same reply text may be
            // read differently on different products.
            IStatusRegister status = DraleLix.Drive.EASComponents.StatusRegister.StatusRegisterFactory.CreateStatusRegister(communication.ProductInfo);
            if (!status.AnalyzeRegister(output))
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.UNABLE_TO_ANALYZE_STATUS_REGISTER,
                    LibraryErrorDescriptions.CannotAnalyzedSR);
                return false;
            }

            // The checks stop at the first busy condition, so only one reason is reported even
            // when several apply.
            if (status.IsServoEnabled)
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN,
                    LibraryErrorDescriptions.CannotStartMotorIsEnabled);
                return false;
            }

            if (status.RecorderStatus == RecorderStatus.Active || status.RecorderStatus == RecorderStatus.WatingForTrigger)
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN,
                    LibraryErrorDescriptions.CannotStartRecorderIsActive);
                return false;
            }

            if (status.IsUserProgramRunning)
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(ErrorCodes.OPERATION_NOT_RUN,
                    LibraryErrorDescriptions.CannotStartProgramIsRunning);
                return false;
            }

            errorObject = null;
            return true;
        }

        /// <summary>
        /// Starts the current operation in the model
        /// </summary>
        /// <param name="errorObject"></param>
        /// <returns></returns>
        public bool Start(out IDriveErrorObject errorObject)
        {
            // Validation runs first, so a missing worker is reported only after the drive has
            // already been queried and found idle.
            if (ValidationBeforeStart(out errorObject) == false)
                return false;

            //Start the operation
            if (StartWorker != null)
            {
                // The handler starts a new thread and returns at once, so true means the operation
                // was launched, not that it finished.
                StartWorker(this, EventArgs.Empty);
                return true;
            }
            else
            {
                errorObject = DriveErrorObject.CreateDriveLibraryErrorObject(6,
                    LibraryErrorDescriptions.NoWorkerAttached);
                return false;
            }
        }

        /// <summary>
        /// Cancels the current operation
        /// </summary>
        public void Cancel()
        {
            // This only raises a flag; the running operation must poll cancelProcess itself, and
            // nothing here fires OnCancel.
            if (CancelAllowed)
                cancelProcess = true;
            else
                throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Constructor for Upload Download Model
        /// </summary>
        /// <param name="type"></param>
        /// <param name="communication"></param>
        public UploadDownloadModel(OPERATION_TYPE type, IDriveCommunication communication)
        {
            this.operationType = type;
            // The property setter is used and accepts null; ValidationBeforeStart reads
            // Communication.ProductInfo without a null check.
            this.Communication = communication;
        }

        public event EventHandler<EventArgs> OnStart;
        public event EventHandler<EventArgs> OnProgress;
        public event EventHandler<EventArgs> OnFinish;
        public event EventHandler<EventArgs> OnFailed;
        public event EventHandler<EventArgs> OnCancel;

        #region Calling Events Methods

        /// <summary>
        /// This method invokes the OnStart event
        /// </summary>
        private void FireStartEvent()
        {
            // Events are raised synchronously on whichever thread changes the status; when that is
            // the worker thread, listeners run there too.
            if (OnStart != null)
                OnStart(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method invokes the OnProgress event
        /// </summary>
        private void FireProgressEvent()
        {
            if (OnProgress != null)
                OnProgress(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method invokes the OnFinish event
        /// </summary>
        private void FireFinishEvent()
        {            
            if (OnFinish != null)
                OnFinish(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method invokes the OnFailed event
        /// </summary>
        private void FireFailedEvent()
        {
            if (OnFailed != null)
                OnFailed(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// This method invokes the OnCancel event
        /// </summary>
        private void FireCancelEvent()
        {
            if (OnCancel != null)
                OnCancel(this, EventArgs.Empty);
        }
        
        #endregion

        #region Services Methods

        /// <summary>
        /// Store the operation type
        /// </summary>
        public OPERATION_TYPE OperationType
        {
            get { return operationType; }
            internal set
            {
                operationType = value;
            }
        }

        /// <summary>
        /// Store the path to store uploaded objects
        /// </summary>
        public string StorePath
        {
            get { return storePath; }
            internal set 
            {
                storePath = value; 
            }
        }

        /// <summary>
        /// Check whether cancel is allowed for this oparation
        /// Only Download FW and Download PAL are not allowed to be stopped by
        /// cancel
        /// </summary>
        public bool CancelAllowed
        {
            get
            {
                // Any type not listed, including future ones, falls to default and cannot be
                // cancelled.
                switch (OperationType)
                {
                    case OPERATION_TYPE.DOWNLOAD_FW:
                    case OPERATION_TYPE.DOWNLOAD_PAL:
                        return false;
                    case OPERATION_TYPE.DOWNLOAD_BIN_PARAMS:
                    case OPERATION_TYPE.DOWNLOAD_TXT_PARAMS:
                    case OPERATION_TYPE.DOWNLOAD_PROGRAM:
                    case OPERATION_TYPE.UPLOAD_PERSONALITY:
                    case OPERATION_TYPE.UPLOAD_BIN_PARAMS:
                    case OPERATION_TYPE.UPLOAD_TXT_PARAMS:
                    case OPERATION_TYPE.UPLOAD_PROGRAM:
                        return true;
                    default:
                        return false;
                }
            }
        }

        #endregion

        #region Data Methods

        /// <summary>
        /// Store the current operation status
        /// When changed call the related events
        /// </summary>
        public OPERATION_STATUS OperationStatus
        {
            get { return operationStatus; }
            internal set
            {
                operationStatus = value;
                // Every assignment fires its event, even when the status is unchanged. STARTED
                // resets percent to 0, while FINISHED and FAILED keep the last description.
                switch (operationStatus)
                {
                    case OPERATION_STATUS.STARTED:
                        description = "Starting";
                        percent = 0;
                        FireStartEvent();
                        break;

                    case OPERATION_STATUS.PROGRESSED:
                        description = "Progressing";
                        FireProgressEvent();
                        break;

                    case OPERATION_STATUS.FINISHED:
                        FireFinishEvent();
                        break;

                    case OPERATION_STATUS.FAILED:
                        FireFailedEvent();
                        break;

                    case OPERATION_STATUS.CANCELED:
                        description = "Cancelled";
                        FireCancelEvent();
                        break;
                }
            }
        }

        /// <summary>
        /// Store the current operation description
        /// Description is only valid to be changed during the progress.
        /// </summary>
        public string Description
        {
            get { return description; }
            internal set
            {
                // Assigning the same text fires nothing.
                if (description != value)
                {
                    description = value;
                    FireProgressEvent();
                }
            }
        }

        /// <summary>
        /// Store the current progress percentage.
        /// Percentage value range is from 0 to 100 where
        /// 0 is the start and 100 is the end of the operation.
        /// setting Percentage will change also operation status to PROGRESSED
        /// </summary>
        public int Percent
        {
            get { return percent; }
            internal set
            {
                // Only a real change fires. Going through OperationStatus also overwrites the
                // description with "Progressing". The 0 to 100 range is not enforced.
                if (percent != value)
                {
                    percent = value;
                    OperationStatus = OPERATION_STATUS.PROGRESSED;
                }
            }
        }
        #endregion

        #region Operation Methods

        /// <summary>
        /// This holds the communication class to be used in the upload download
        /// libraries
        /// Since at the moment we dont have connect and disconnect with the model
        /// (We can with thread with wait handler but not with background worker)
        /// All we have is the communication pointer
        /// Which inside have the connection when someone open connection we know this...
        /// 
        /// All libraries start by case the communication is not null ...
        /// </summary>
        public IDriveCommunication Communication
        {
            get { return communication; }
            set
            {
                communication = value;
            }
        }

        /// <summary>
        /// Change both percentage and description using one event
        /// </summary>
        /// <param name="percent"></param>
        /// <param name="description"></param>
        public void ChangePercentAndDescription(int percent, string description)
        {
            // The fields are written directly so the description is not replaced with
            // "Progressing"; one event fires when either of them changes.
            bool changed = this.percent != percent || this.description != description;
            this.percent = percent;
            this.description = description;
            if (changed)
                FireProgressEvent();
        }

        /// <summary>
        /// Changes the description without fireing the onprogress event...
        /// </summary>
        /// <param name="description"></param>
        public void ChangeDescriptionWithoutEvent(string description)
        {
            // Listeners see the new text only with the next event that fires.
            this.description = description;
        }

        #endregion
    }
}
