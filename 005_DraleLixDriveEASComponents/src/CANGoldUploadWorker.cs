/*
 * Replaces the piece fetch of the gold upload with a binary read over a CAN link. It also rounds
 * every odd block length up by one byte before the base class reads it.
 */
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents
{
    internal class CANGoldUploadWorker : GoldUploadWorker
    {

        protected override byte[] UploadPortion(string cmd)
        {
            if (updownModel.Communication == null)
            { 
                return null; 
            }
            DriveCANCommunication cc = updownModel.Communication as DriveCANCommunication;
            if (cc == null)
            {
                return null;
            }
            byte[] res = cc.UploadPortion(cmd);
            // A failed piece is reported here, as the text path does, so the upload ends FAILED
            // instead of stopping silently.
            if (res == null)
            {
                updownModel.ChangeDescriptionWithoutEvent("Communication Failure");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
            }
            return res;
        }

        /// <summary>
        /// An odd request is padded by one byte, so 5 becomes 6. The base loop then only sees even
        /// piece sizes, and the returned array is one byte longer than asked.
        /// </summary>
        protected override byte[] UploadDataFromAddress(uint address, uint size, int percentageOfTheProcess)
        {
            if ((size % 2) != 0)
            { return base.UploadDataFromAddress(address, size + 1, percentageOfTheProcess); }
            else
            { return base.UploadDataFromAddress(address, size, percentageOfTheProcess); }
        }
    }
}
