/*
 * Drive connection over TCP or UDP. The constructor picks TCPCom or UDPCom, InitCommunication
 * stores the info and reports whether it is valid for an IP link, and the download overrides
 * restrict what the base class offers.
 */
using System;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    public class DriveIPCommunication : DriveCommunication
    {
        internal DriveIPCommunication(CommunicationType type)
        {
            if (type == CommunicationType.TCP) this.comm = new TCPCom();
            else this.comm = new UDPCom();
        }

        public override bool InitCommunication(IDriveCommunicationInfo comInfo)
        {
            this.CommunicationInfo = comInfo;
            if (!this.CommunicationInfo.IsValidForIPBaseConnection()) return false;
            return true;
        }

        public override UploadsAndDownloads.IUploadDownloadModel DownloadFirmware(string path, out IDriveErrorObject errorObject)
        {
            // Firmware download goes to the base class only for Titan hardware; any other hardware
            // type gets NotSupportedException.
            if (this.ProductInfo.HardwareType == DriveHardwareType.Titan)
                return base.DownloadFirmware(path, out errorObject);
            throw new NotSupportedException();
        }

        public override UploadsAndDownloads.IUploadDownloadModel DownloadPal(string path, UploadsAndDownloads.PalSettings settings, out IDriveErrorObject errorObject)
        {
            throw new NotSupportedException();
        }
    }
}
