using DraleLix.Drive.EASComponents.DriveCAN;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// A drive on a CAN bus. Commands run through the node's CANopen client (CANDriveBase, or
    /// CANDriveSimpleIQ for a SimplIQ node) and come back in the same echoed form as on the
    /// serial and IP links. Gold memory uploads go through CANGoldUploadWorker.
    /// </summary>
    public class DriveCANCommunication : DriveCommunication
    {
        /// <summary>
        /// How long one memory upload command may take, as on the text links.
        /// </summary>
        private const int UPLOAD_PORTION_TIMEOUT_MS = 4000;

        /// <summary>
        /// Creates the CAN transport; InitCommunication gives it the node settings.
        /// </summary>
        public DriveCANCommunication()
        {
            this.comm = new CANCom();
        }

        /// <summary>
        /// Takes the settings; false when they hold no CAN node.
        /// </summary>
        public override bool InitCommunication(IDriveCommunicationInfo comInfo)
        {
            this.CommunicationInfo = comInfo;
            return comInfo.CANNodeInfo != null;
        }

        #region Upload

        /// <summary>
        /// Runs one memory upload command and returns its reply as bytes in host order (the
        /// 2-byte header first), or null when the command failed.
        /// </summary>
        internal byte[] UploadPortion(string cmd)
        {
            string resStr;
            IDriveErrorObject driverErr;
            if (!SendCommandAnalizeError(cmd, out resStr, out driverErr, UPLOAD_PORTION_TIMEOUT_MS))
            {
                return null;
            }

            // Decoded as GoldUploadWorker decodes the reply on the other links.
            byte[] res = UploadDownloadHelper.ConvertFromHexBinFormatToByteArray(resStr);
            GoldUploadWorker.SwapBytesEndians(ref res);
            return res;
        }

        /// <summary>
        /// Gold hardware uploads through CANGoldUploadWorker; SimplIQ and Titan as on any link.
        /// </summary>
        public override IUploadDownloadModel UploadPersonality(string path, out IDriveErrorObject errorObject)
        {
            return AttachUploadWorker(UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.UPLOAD_PERSONALITY, this, out errorObject), true);
        }

        /// <summary>
        /// Gold hardware uploads through CANGoldUploadWorker; SimplIQ as on any link.
        /// </summary>
        public override IUploadDownloadModel UploadBinParameters(string path, UploadBinSettings settings, out IDriveErrorObject errorObject)
        {
            return AttachUploadWorker(UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.UPLOAD_BIN_PARAMS, this, settings, out errorObject), false);
        }

        /// <summary>
        /// Gold hardware uploads through CANGoldUploadWorker; SimplIQ as on any link.
        /// </summary>
        public override IUploadDownloadModel UploadProgram(string path, out IDriveErrorObject errorObject)
        {
            return AttachUploadWorker(UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.UPLOAD_PROGRAM, this, out errorObject), false);
        }

        /// <summary>
        /// Attaches the upload worker the base class would choose, with CANGoldUploadWorker in
        /// place of GoldUploadWorker; titanWorker: Titan has its own worker for this operation.
        /// </summary>
        private IUploadDownloadModel AttachUploadWorker(IUploadDownloadModel model, bool titanWorker)
        {
            if (model != null)
            {
                Worker worker;
                if (this.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                {
                    worker = new SimpliqUploadWorker();
                }
                else if (titanWorker && this.ProductInfo.HardwareType == DriveHardwareType.Titan)
                {
                    worker = new TitanUploadWorker();
                }
                else
                {
                    worker = new CANGoldUploadWorker();
                }
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        #endregion
    }
}
