/*
 * USB drive connection on USBCom whose InitCommunication stores the info and returns whether it is
 * valid for USB.
 */
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    public class DriveUSBCommunication : DriveSerialCommunication
    {
        public override bool InitCommunication(IDriveCommunicationInfo comInfo)
        {
            this.CommunicationInfo = comInfo;
            if (!this.CommunicationInfo.IsValidForUSBConnection())
                return false;

            return true;
        }
    }
}
