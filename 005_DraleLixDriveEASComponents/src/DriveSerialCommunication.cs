/*
 * Base for serial-port drive connections; its constructor gives every subclass a new USBCom as
 * transport.
 */
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Recording;

namespace DraleLix.Drive.EASComponents
{
    public abstract class DriveSerialCommunication : DriveCommunication
    {
        public DriveSerialCommunication()
        {
            comm = new USBCom();
        }
    }
}
