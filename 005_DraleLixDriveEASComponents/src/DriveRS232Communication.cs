/*
 * RS232 drive connection on the USBCom serial transport, adding an RS232 validity check and an
 * internal path for sending firmware records.
 */
using System;

namespace DraleLix.Drive.EASComponents
{
	public class DriveRS232Communication : DriveSerialCommunication
	{
		public override bool InitCommunication(IDriveCommunicationInfo comInfo)
		{
			this.CommunicationInfo = comInfo;
			if (!this.CommunicationInfo.IsValidForRS232Connection()) return false;
			return true;
		}

		/// <summary>
		/// Under _syncObject, sends one record through USBCom and turns failures into a Load_Fail
		/// ack plus text. TimeoutException gives "Connection error", any other exception gives
		/// "Failed", and a transport that is not USBCom gives "Wrong communication". error is null
		/// only on success.
		/// </summary>
		internal bool SendSimpliqRecords(string record, out UploadsAndDownloads.SimpliqDownloadFirmwareAck ack, out string error, uint timeout)
		{
			lock (_syncObject)
			{
				var usbCom = comm as USBCom;
				if (usbCom != null)
				{
					try
					{
						usbCom.SendSimpliqRecords(record, out ack,timeout);
						error = null;
						return true;
					}
					catch (TimeoutException)
					{
						ack = UploadsAndDownloads.SimpliqDownloadFirmwareAck.Load_Fail;
						error = "Connection error";
						return false;
					}
					catch (Exception)
					{
						ack = UploadsAndDownloads.SimpliqDownloadFirmwareAck.Load_Fail;
						error = "Failed";
						return false;
					}
				}
			}
			ack = UploadsAndDownloads.SimpliqDownloadFirmwareAck.Load_Fail;
			error = "Wrong communication";
			return false;
		}
	}
}
