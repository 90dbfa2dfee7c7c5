using System;
using System.Threading;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    public abstract class Worker
    {
        /// <summary>
        /// The private pointer to the worker thread
        /// </summary>
        private Thread workerThread;

        /// <summary>
        /// The operation overridden by the derived class, run on the worker thread
        /// </summary>
        /// <param name="model"></param>
        protected abstract void DoWork(IUploadDownloadModel model);

        /// <summary>
        /// The internal function of the thread which casts the thread argument into the model
        /// and calls the DoWork
        /// </summary>
        /// <param name="model"></param>
        private void InternalStart(object model)
        {
            // If the argument is not an IUploadDownloadModel, DoWork receives null.
            DoWork(model as IUploadDownloadModel);
        }

        /// <summary>
        /// Attaches the GUI to the thread by listening on the start event gui can fire from upload download model
        /// </summary>
        /// <param name="model"></param>
        public void AttachModel(UploadDownloadModel model)
        {     
            if (model != null)
            {
                // Each call adds another handler, so attaching the same model twice starts two
                // threads per Start.
                model.StartWorker += this.Start; //because when the event fires in model it will call worker functions which will find this thread and run it
            }   
        }

        /// <summary>
        /// Handles the event fired by the method Start in the Upload Download Model
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Start(object sender, EventArgs e)
        {
            // The sender must be the model; any other sender gives null here and a
            // NullReferenceException on the next lines.
            IUploadDownloadModel model = sender as IUploadDownloadModel;
            // The field is replaced on every call, and a thread started earlier keeps running
            // unreferenced.
            workerThread = new Thread(InternalStart);
            workerThread.Name = "DriveDotNetLib_" + model.OperationType;
            // As a background thread it does not keep the process alive on exit, and an unfinished
            // operation is cut off.
            workerThread.IsBackground = true;
            workerThread.Start(model);
        }
    }
}
