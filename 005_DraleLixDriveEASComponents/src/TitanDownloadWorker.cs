/*
 * Sends a file to the drive according to the operation type; firmware is sent as a sequence of
 * binary packets. The firmware path reads the file, sends DF, then sends an init packet built from
 * the total length and data. Next come 512-byte data packets numbered from 1, with the last sent
 * as a termination packet. After that packet is acknowledged, BU is sent. Each binary step must
 * return DOWNLOAD_RESPONSE_ACK_CMPL, or the model is set to FAILED and the method returns.
 */
using System;
using System.Linq;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents
{
    internal class TitanDownloadWorker : Worker
    {
    	private const int SendMessageTimeout = 1000;
    	/// <summary>
    	/// The last packet triggers a flash burn on the drive, so its acknowledgement is given 30
    	/// seconds instead of 1.
    	/// </summary>
    	private const int SendLastFirmwareMessageTimeout = 30000;
        /// <summary>
        /// Byte count of every data packet except possibly the last.
        /// </summary>
        private const int MessageLength = 512;

        protected UploadDownloadModel model;

        protected override void DoWork(IUploadDownloadModel model)
        {
            this.model = model as UploadDownloadModel;
            switch (model.OperationType)
            {
                case OPERATION_TYPE.DOWNLOAD_FW:
                    startDownloadFirmware();
                    break;
                case OPERATION_TYPE.DOWNLOAD_BIN_PARAMS:
                    startDownloadParametersBinary();
                    break;
                case OPERATION_TYPE.DOWNLOAD_PROGRAM:
                    startDownloadProgram();
                    break;
                case OPERATION_TYPE.DOWNLOAD_TXT_PARAMS:
                    break;
                default:
                    break;
            }

        }

        private void startDownloadFirmware()
        {
            string toPrint;
            model.OperationStatus = OPERATION_STATUS.STARTED;

            FileWithoutFormatReader reader = new FileWithoutFormatReader();
            if (!reader.Read(model.StorePath, out toPrint))
            {
                model.ChangeDescriptionWithoutEvent(toPrint);
                model.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            // A 1300-byte file gives Ceiling(1300/512) = 3 packets of 512, 512 and 276 bytes.
            int packetsCount = (int)Math.Ceiling((double)reader.Data.Length / (double)MessageLength);
            IDriveErrorObject driveErr;
            // DF must succeed before any binary packet is sent.
            if (!model.Communication.SendCommandAnalizeError("DF", out toPrint, out driveErr, SendMessageTimeout))
            {
            	model.ChangeDescriptionWithoutEvent(driveErr.ToString());
                model.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            byte[] initPacket;
            CmdBuilder cmder = new CmdBuilder();
            cmder.CreateDownloadInitPack((uint)reader.Data.Length, reader.Data, INTERNAL_DOWNLOAD_TYPE.DRIVE_FIRMWARE, out initPacket);
            SendDataResponseCode initPacketResponse;

            if (!model.Communication.SendBinary(initPacket,SendMessageTimeout, out initPacketResponse ))
            {
            	model.ChangeDescriptionWithoutEvent(driveErr.ToString());
                model.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            // The init packet counts as accepted only with this exact response code.
            if (initPacketResponse != SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_CMPL)
            {
                model.ChangeDescriptionWithoutEvent("Communication Failure");
                model.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
                

            byte[] data;
            for (int i = 0; i < packetsCount; i++)
            {
                byte[] firmwarePacket = reader.Data.Skip(i * MessageLength).Take(MessageLength).ToArray();
                // The final slice goes out as a termination packet. Percent is set to -1 while the
                // drive burns and resets.
                if (i+1 == packetsCount)//the last message, need to burn flash after we get OK
                {
                    model.Description = "Burning";
                    model.Percent = -1;
                    cmder.CreateTerminationDataPacket(firmwarePacket, (ushort)firmwarePacket.Length, out data);
                    model.Communication.SendBinary(data, SendLastFirmwareMessageTimeout, out initPacketResponse);
                    if (initPacketResponse == SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_CMPL)
                    {
                        model.Percent = -1;
                        model.ChangeDescriptionWithoutEvent("Resetting");
                        model.OperationStatus = OPERATION_STATUS.PROGRESSED;
                        // BU is sent only after the final packet is acknowledged.
                        if (!model.Communication.SendCommandAnalizeError("BU", out toPrint, out driveErr, SendMessageTimeout))
                        {
                            model.Percent = 50;
                            model.ChangeDescriptionWithoutEvent(driveErr.ToString());
                            model.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }
                    }
                    else
                    {
                        model.Percent = 50;
                        model.ChangeDescriptionWithoutEvent("Burning Failure");
                        model.OperationStatus = OPERATION_STATUS.FAILED;
                        return;
                    }
                    
                }
                else
                {
                    // Sequence numbers are one higher than the loop index, so the first data
                    // packet is number 1.
                    cmder.CreateDownloadDataPacket(firmwarePacket, (ushort)firmwarePacket.Length, (ushort)(i + 1), out data);
                    model.Communication.SendBinary(data, SendMessageTimeout, out initPacketResponse);
                    if (initPacketResponse != SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_CMPL)
                    {
                        model.ChangeDescriptionWithoutEvent("Communication Failure");
                        model.OperationStatus = OPERATION_STATUS.FAILED;
                        return;
                    }
                }
            	// Progress uses the index before it increments, so 3 packets report 0 and 33. The
            	// last pass reports 66, and 100 is set after the loop.
            	model.Percent = (int)(((double)i / (double)packetsCount) * 100);
                model.OperationStatus = OPERATION_STATUS.PROGRESSED;

            }

            model.Percent = 100;
            model.ChangeDescriptionWithoutEvent(LibraryErrorDescriptions.Succeed);
            model.OperationStatus = OPERATION_STATUS.FINISHED;
        }

        private void startDownloadParametersBinary()
        {
        }

        private void startDownloadProgram()
        {
        }
    }
}
