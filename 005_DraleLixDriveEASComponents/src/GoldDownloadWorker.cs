/*
 * Runs one download of drive data (firmware, PAL, binary parameters or a program image) over the
 * model's communication link, and reports progress and the outcome through the same model. DoWork
 * stores the model in a field and picks a routine by operation type. Each routine loads bytes from
 * model.StorePath with a reader and hands them to DownloadDataArray, which sends an init pack,
 * numbered data packets and a termination packet, and waits for an acknowledgement after each one.
 * The firmware routine picks a DSP-only path or a two-part path (Atmel part, reconnect, then DSP
 * part) from the link type and the drive's status bits. Failures are reported by setting a
 * description and FAILED status on the model and returning, not by throwing.
 */
using System;
using System.Threading;
using System.Linq;








using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Properties;




namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Every helper blocks the calling thread with Thread.Sleep while it waits on the drive or
    /// shows progress, so a download holds that thread until it finishes.
    /// </summary>
    class GoldDownloadWorker : Worker
    {
        /// <summary>
        /// Set once per DoWork call and read by every helper. The helpers dereference it without
        /// checks, so the model passed in must be an UploadDownloadModel.
        /// </summary>
        UploadsAndDownloads.UploadDownloadModel model;
        protected override void DoWork(UploadsAndDownloads.IUploadDownloadModel model)
        {
            this.model = model as UploadsAndDownloads.UploadDownloadModel;

            // The switch tests the parameter, not the cast field. DOWNLOAD_TXT_PARAMS and any
            // operation type without a case do nothing here and leave the status unchanged.
            switch (model.OperationType)
            {
                case UploadsAndDownloads.OPERATION_TYPE.DOWNLOAD_FW:
                    {
                        startDownloadFirmware();
                        break;
                    }
                
                case UploadsAndDownloads.OPERATION_TYPE.DOWNLOAD_PAL:
                    {
                        startDownloadPal();
                        break;
                    }
                case UploadsAndDownloads.OPERATION_TYPE.DOWNLOAD_BIN_PARAMS:
                    {
                        startDownloadParametersBinary();
                        break;
                    }
                case UploadsAndDownloads.OPERATION_TYPE.DOWNLOAD_PROGRAM:
                    {
                        startDownloadProgram();
                        break;
                    }
                case UploadsAndDownloads.OPERATION_TYPE.DOWNLOAD_TXT_PARAMS:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns true when the drive has acknowledged every packet. On failure it sets a
        /// description and FAILED status, or CANCELED through Cancel, and returns false, so callers
        /// only need to return. The checksum is used only for DOWNLOAD_PROGRAM_SECTOR_DIRECTLY and
        /// is -1 when not passed.
        /// </summary>
        private bool DownloadDataArray(byte[]data, UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE dt, int checksum = -1)
        {
            // The share of the progress bar that the data packets fill, added to the percent
            // reached before the first packet. It is 90 by default and 40 for application, program
            // and PAL data. For example, starting at 5 with half of a PAL sent: 5 + 0.5 * 40 = 25.
            int mulVal = 90;
            string errorMsg = "";
            // Null data fails before anything is sent to the drive.
            if(data == null)
            {
                model.ChangeDescriptionWithoutEvent("No data detected. Source may be corrupted.");
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                return false;
            }
            model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.PROGRESSED;
            IDriveErrorObject errorObj;

            byte[] fixedData = null;
            // Odd-length data is padded to an even length with one extra byte, which is zero
            // because new byte arrays are zero-filled. For example, 7 bytes become 8 with a
            // trailing 0. The padded length is the one sent in the init pack.
            if (data.Length % 2 != 0)
            {
                fixedData = new byte[data.Length + 1];
            }
            else
            {
                fixedData = new byte[data.Length];
            }

            fixedData.Initialize();

            model.Percent = 1;
            for (int i = 0; i < data.Length; i++)
            {
                fixedData[i] = data[i];
            }
            model.Percent = 2;

            // A 56-byte block and a 10-second wait for each acknowledgement are the defaults.
            // Application and program data use 16-byte blocks.
            int dataTransferSize = 56;
            int responseTimeout = 10000;

            // Sets the description, block size and progress share for each type. DRIVE_BOOT,
            // DOWNLOAD_BOOT and any other type without a case keep the defaults and send no DL
            // command.
            switch (dt)
            {
                case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DRIVE_FIRMWARE:
                    {
                        model.Description = "Downloading Firmware (step 2)";
                        break;
                    }
                case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DRIVE_APPLICATION:
                    {
                        mulVal = 40;
                        model.Description = "Download Parameters";
                        dataTransferSize = 16;
                        // Over any link except CAN, a DL command must succeed before the binary
                        // transfer begins. If it fails, the drive's error text is reported.
                        if (!(model.Communication is DriveCANCommunication))
                            if (!model.Communication.SendCommandAnalizeError("DL", out errorMsg, out errorObj, 1000))
                            {
                                model.ChangeDescriptionWithoutEvent((errorObj as DriveErrorObject).GetRelevantDescription());
                                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                return false;
                            }
                        break;
                    }
                case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DOWNLOAD_PROGRAM_SECTOR_DIRECTLY:
                    {
                        mulVal = 40;
                        model.Description = "Download Program";
                        dataTransferSize = 16;
                        // Same DL step as for parameters, but with a 2-second timeout.
                        if (!(model.Communication is DriveCANCommunication))
                            if (!model.Communication.SendCommandAnalizeError("DL", out errorMsg, out errorObj, 2000))
                            {
                                model.ChangeDescriptionWithoutEvent((errorObj as DriveErrorObject).GetRelevantDescription());
                                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                return false;
                            }
                        break;
                    }
                case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.PAL:
                    {
                        mulVal = 40;
                        model.Description = "Download PAL";
                        dataTransferSize = 56;
                        // For PAL data the DL command is sent only over RS232. Every other link
                        // starts the binary transfer directly.
                        if (model.Communication is DriveRS232Communication)
                            if (!model.Communication.SendCommandAnalizeError("DL", out errorMsg, out errorObj, 2000))
                            {
                                model.ChangeDescriptionWithoutEvent((errorObj as DriveErrorObject).GetRelevantDescription());
                                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                return false;
                            }
                        break;
                    }
                case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.ATMEL_FIRMWARE:
                    { model.Description = "Downloading Firmware (step 1)"; break; }

            }

            byte[] initialMsToSend = null;

            CmdBuilder fr = new CmdBuilder();
            // The init pack is built from the padded length and the padded data, so the drive is
            // told the length that will actually be sent.
            fr.CreateDownloadInitPack((UInt32)fixedData.Length, fixedData, dt, out initialMsToSend);
            model.Percent = 3;

            SendDataResponseCode response;
            
            model.Communication.SendBinary(initialMsToSend, responseTimeout, out response);
            model.Percent = 5;

            // Only DOWNLOAD_RESPONSE_ACK_DATA lets the transfer continue. Any other code,
            // including a timeout, fails the download.
            if (response != SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_DATA)
            {
                // For parameter data, the bar is advanced ten times by 8 over about 2 seconds
                // before the failure is reported. For example, from 5 it ends at 85.
                if (dt == UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DRIVE_APPLICATION)
                    for (int v = 0; v < 10; v++)
                    {
                        Thread.Sleep(200);
                        model.Percent += 8;
                    }



                model.ChangeDescriptionWithoutEvent("Communication Failure");
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                return false;
            }

            byte[] msgData = null;
            // The offset of the next unsent byte. It moves forward only after a non-final block is
            // acknowledged.
            UInt32 index = 0; 
            byte[] blockToSent = null;
            bool lastBlock = false;

            // The percent reached after the init pack. Progress for each data packet is measured
            // from this value.
            int beforeDwldPrcnt = model.Percent;
            while (fixedData.Length > index)
            {
                // Cancellation is checked once per block, before the block is built.
                if (model.cancelProcess)
                {
                    Cancel();
                    return false;
                }

                // While more than one block's worth of bytes remains, a full block is sent. The
                // rest, from 1 byte up to a full block, becomes the last block. For example, 120
                // bytes in 56-byte blocks go as 56, 56, then an 8-byte termination packet, and 112
                // bytes go as 56, then a 56-byte termination packet.
                if (((UInt32)fixedData.Length - index) > dataTransferSize)
                {
                    msgData = new byte[dataTransferSize];
                }
                else
                {
                    msgData = new byte[((UInt32)fixedData.Length - index)];
                    lastBlock = true;
                }

                int itr = 0;
                for (UInt32 v = 0 + index; v < index + msgData.Length; v++)
                {
                    msgData[itr] = fixedData[v];
                    itr++;
                }
                // The last block goes in a termination packet, not a numbered data packet. Either
                // ACK_DATA or ACK_CMPL counts as success for it.
                if (lastBlock)
                {
                    fr.CreateTerminationDataPacket(msgData, (UInt16)msgData.Length, out blockToSent);
                    model.Communication.SendBinary(blockToSent, responseTimeout, out response);
                    model.Percent += 5;


                    switch (response)
                    {
                        case SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_DATA:
                        case SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_CMPL:
                            {
                                // After a program image, the checksum is converted by InvertSwap_4
                                // and then convertBig2LittelEndian. The result is sent as decimal
                                // text in a CC= command, which must succeed, with a 10-second
                                // timeout.
                                if (dt == UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DOWNLOAD_PROGRAM_SECTOR_DIRECTLY)
                                {
                                    int tempChecksum = DataConverter.InvertSwap_4(checksum);
                                    int littleEndianChecksum = DataConverter.convertBig2LittelEndian(tempChecksum);

                                    
                                    if (!model.Communication.SendCommandAnalizeError("CC=" + littleEndianChecksum + "", out errorMsg, out errorObj, 10000))
                                    {
                                        model.ChangeDescriptionWithoutEvent(errorObj.ErrorDescription);
                                        model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                        return false;
                                    }
                                }

                                // Every branch of this switch returns, so the case above never
                                // reaches the default case below.
                                switch (dt)
                                {
                                    case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DOWNLOAD_BOOT:
                                    case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.ATMEL_FIRMWARE:
                                    // Firmware and boot types return as soon as the termination
                                    // packet is acknowledged. Their callers then handle burning or
                                    // reconnecting.
                                    case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DRIVE_FIRMWARE:
                                        {
                                            return true;
                                        }

                                    default:
                                        {
                                            // Other types fill the rest of the bar in 100 steps of
                                            // 45 ms, about 4.5 seconds, checking for cancellation
                                            // at each step. For example, from 50 the step is 0.5,
                                            // and the last value is 50 + 0.5 * 99 = 99. The
                                            // callers then set 100.
                                            int pr = model.Percent;
                                            double step = (100d - model.Percent) / 100d;
                                            for(int v = 0; v < 100; v++)
                                            {
                                                if (model.cancelProcess)
                                                {
                                                    Cancel();
                                                    return false;
                                                }
                                                model.Percent = (int)(pr + (step * v));
                                                Thread.Sleep(45);
                                            }
                                            return true;
                                        }
                                }
                            }
                        // Any other response to the termination packet fails the download.
                        default:
                            {
                                model.ChangeDescriptionWithoutEvent("Communication Failure");
                                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                return false;


                            }
                    }
                    
                }
                else
                {
                    // The block number is 1 + index / block size, worked out before index moves.
                    // For example, with index 112 and 56-byte blocks it is packet 3. The first
                    // data packet is number 1.
                    fr.CreateDownloadDataPacket(msgData, (UInt16)msgData.Length, (UInt16)(1 + index/ dataTransferSize) , out blockToSent);

                    model.Communication.SendBinary(blockToSent, responseTimeout, out response);

                    if (response != SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_DATA)
                    {
                        model.ChangeDescriptionWithoutEvent("Communication Failure");
                        model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                        return false;
                    }

                    index += (UInt32)msgData.Length;
                    // For example, 5 + (112 / 224) * 90 = 50 after two of four 56-byte blocks at
                    // the default share.
                    model.Percent = beforeDwldPrcnt + (int)(((double)index / (double)fixedData.Length) * mulVal);
                    model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.PROGRESSED;
                }
            }
            // Reached only when there is no data at all: the loop never runs, so only the init
            // pack has been sent.
            return true;
        }

        /// <summary>
        /// Waits 4 seconds with percent set to -1, then puts the previous percent back and sets
        /// CANCELED. Callers return false straight after it.
        /// </summary>
        private void Cancel()
        {
            int beforeCancel = model.Percent;
            model.Description = "Cancelling"; model.Percent = -1;
            Thread.Sleep(4000);
            model.Percent = beforeCancel;
            model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.CANCELED;
        }
        private void startDownloadFirmware()
        {
            model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.STARTED;

            bool success = false;

            // Over RS232 or CAN, only the DSP firmware part is written and the later burn
            // validation is skipped. Other links choose a path from the drive's status bits, and
            // fail when the status cannot be read or matches neither.
            bool isDspPartOnly = model.Communication is DriveRS232Communication || model.Communication is DriveCANCommunication;

            if (isDspPartOnly)
            {
                success = DownloadFirmwareDSPPart();
            }
            else if (DeviceStatusMatch(UploadsAndDownloads.DEVICE_STATUS.ATML_BOOT))
            {
                success = DownloadFirmwareParts();
               
            }
            else if (DeviceStatusMatch(DEVICE_STATUS.ATML_FIRMWARE_DSP_UNDEFINED ))
            {
                // If this command succeeds, the drive is reconnected after a 5-second wait (500 ms
                // × 10). Its status must then show ATML_BOOT within up to five polls before the
                // two-part download starts.
                string query = "AA[3]=ELMOHM";
                String res; IDriveErrorObject err;
                if (model.Communication.SendCommandAnalizeError(query, out res, out err, 500))
                {
                    // On failure, InternalReconnect has already set the description and FAILED
                    // status.
                    if (!InternalReconnect(500, 10)) 
                        return;
                    if (CheckIfDeviceStatusMatch(UploadsAndDownloads.DEVICE_STATUS.ATML_BOOT, 500))
                    {
                        
                        success = DownloadFirmwareParts();
                    }
                    else
                    {
                        model.ChangeDescriptionWithoutEvent("Unappropriated device status");
                        model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                        return;
                    }
                }
                else
                {

                    model.ChangeDescriptionWithoutEvent((err as DriveErrorObject).GetRelevantDescription());
                    model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                    return;
                }
            }
            else
            {
                model.ChangeDescriptionWithoutEvent("Unappropriated device status");
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                return;
            }

            
            


            // When success is false, the helper that failed has already set the status, so nothing
            // more is done here.
            if (success)
            {
                string burnError;
                // The burn check runs only on the paths that wrote the Atmel part. On the DSP-only
                // path, WaitTillDriveDoneBurning has already checked the result.
                if(isDspPartOnly||IsBurnSuccess(500, 100, out burnError))
                {

                    model.Percent = 100;
                    model.ChangeDescriptionWithoutEvent(LibraryErrorDescriptions.Succeed + ". Please reboot the drive");
                    model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FINISHED;
                    
                }
                else
                {
                    // The percent is reset to 0 and IsBurnSuccess's message becomes the
                    // description.
                    model.Percent = 0;
                    model.ChangeDescriptionWithoutEvent(burnError);
                    model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;

                }
                

            }
        }

        /// <summary>
        /// Reads AA[1] as hex text, converts it to decimal text and parses it. The match is true
        /// only when every bit of ds is set. For example, a status of 0x6 matches a flag of 0x4,
        /// but a status of 0x4 does not match 0x6. A failed query also returns false, just like a
        /// mismatch.
        /// </summary>
        private bool DeviceStatusMatch(UploadsAndDownloads.DEVICE_STATUS ds)
        {
            string query = "AA[1]";

            string value;
            IDriveErrorObject err_obj;
            if (!model.Communication.SendCommandAnalizeError(query, out value, out err_obj, 500)) return false;
            UploadDownloadHelper.HexStrToDecimal(ref value);
            UInt32 status = UploadDownloadHelper.ParseUint32(value);

            if ((status & (UInt32)ds) == (UInt32)ds) return true;

            return false; 
        }

        /// <summary>
        /// Picks the reader's section for the type and sends it with no checksum. An unsupported
        /// type, or a section the reader did not fill, fails here with a corrupted-file message
        /// before anything is sent.
        /// </summary>
        private bool DownloadFirmwarePart(UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE dt, GoldFirmwareReader reader)
        {
            byte[] data = null;
            switch (dt)
            {
                case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DRIVE_BOOT: { data = reader.DSP_BOOT_DATA; break; }
                case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DRIVE_FIRMWARE: { data = reader.DSP_FW_DATA; break; }
                case UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.ATMEL_FIRMWARE: { data = reader.ATML_FW_DATA; break; }
                default: { data = null; break; }
            }
           

            if (data == null)
            {
                model.ChangeDescriptionWithoutEvent("Failed, the file is corrupted");
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                return false;
            }

            return DownloadDataArray(data, dt);
        }
        /// <summary>
        /// The DSP-only path: the DF command (5-second timeout), then the DSP firmware image, then
        /// polling until the drive answers. The reader is created before DF is sent, so a reader
        /// exception is thrown before the drive is contacted.
        /// </summary>
        private bool DownloadFirmwareDSPPart()
        {
            GoldFirmwareReader reader = new GoldFirmwareReader(model.StorePath);


            string response = "";
            IDriveErrorObject err;
            if (model.Communication.SendCommandAnalizeError("DF", out response, out err, 5000))
            {
                if (DownloadFirmwarePart(UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DRIVE_FIRMWARE, reader))
                {

                    // The percent is set to -1 while the drive is polled in
                    // WaitTillDriveDoneBurning.
                    model.Description = "Final step"; model.Percent = -1;
                    model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.PROGRESSED;

                    if (!WaitTillDriveDoneBurning())
                    {
                        model.Description = "Failed to burn image"; model.Percent = -1;
                        model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                        return false;
                    }
                    return true;
                }
                return false;
            }
            else
            {

                model.ChangeDescriptionWithoutEvent("Internal Download Firmware Error");
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                return false;
            }
        }

        /// <summary>
        /// Polls VR every 500 ms, up to 60 times. Only the sleeps count toward the 30-second limit,
        /// so each query's own wait of up to 5 seconds can make the real time longer. Any non-blank
        /// answer counts as done.
        /// </summary>
        private bool WaitTillDriveDoneBurning()
        {
            string response = "";
            IDriveErrorObject err;
            int to = 30000;
            int waited = 0;

            while (waited < to)
            {
                if (model.Communication.SendCommandAnalizeError("VR", out response, out err, 5000))
                {
                    if (!string.IsNullOrWhiteSpace(response))
                        return true;
                }
                waited += 500;
                Thread.Sleep(500);
            }

            return false;
        }
        /// <summary>
        /// Sends the Atmel firmware first, then reconnects after a 10-second wait (500 ms × 20).
        /// The status must then show ATML_FIRMWARE_DSP_UNDEFINED before DF and the DSP firmware are
        /// sent. Both parts come from the same reader. If the Atmel part fails, its status is left
        /// as set and false is returned.
        /// </summary>
        private bool DownloadFirmwareParts()
        {
            GoldFirmwareReader reader = new GoldFirmwareReader(model.StorePath);

            bool success = false;
            success = DownloadFirmwarePart(UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.ATMEL_FIRMWARE, reader);

            if (success)
            {

                if (!InternalReconnect(500, 20)) return false;
                // A single status read with no retries, unlike CheckIfDeviceStatusMatch.
                if (!DeviceStatusMatch(UploadsAndDownloads.DEVICE_STATUS.ATML_FIRMWARE_DSP_UNDEFINED))
                {
                    model.ChangeDescriptionWithoutEvent("Boot Mode Device Status detected");
                    model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                    return false;
                }

                string response = "";
                IDriveErrorObject err;
                if (model.Communication.SendCommandAnalizeError("DF", out response, out err, 5000))
                {
                    success = DownloadFirmwarePart(UploadsAndDownloads.INTERNAL_DOWNLOAD_TYPE.DRIVE_FIRMWARE, reader);
                }
                else
                {

                    model.ChangeDescriptionWithoutEvent("Internal Download Firmware Error");
                    model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                    return false;

                }



            }

            return success;
        }


        /// <summary>
        /// First waits a fixed 15 seconds in 300 ticks of 50 ms. The percent is 50 * (i + 1) / 300,
        /// so the bar rises from 0 to 50, not 100. Then it polls for ATML_FIRMWARE_DSP_FIRMWARE up
        /// to max_try_count times, sleeping timeout between rounds.
        /// </summary>
        private bool IsBurnSuccess(int timeout, int max_try_count, out string error)
        {
            model.Description = "Final Step"; 
            model.Percent = 0;
            int waitTime = 15000;
            
            int tickTime = 50;
            
            for(int i = 0; i < (waitTime / tickTime); i++)
            {
                Thread.Sleep(tickTime);
                model.Percent = (tickTime * (i + 1)) / (waitTime / tickTime);
            }

            model.Description = "Image Validation";
            model.Percent = -1;
            // Each round is up to five status reads, each followed by a 50 ms sleep, then a sleep
            // of timeout. With 500 and 100, the worst case is about 100 × (250 + 500) ms = 75 s,
            // plus the time the commands themselves take.
            for (int i = 0; i < max_try_count; i++)
            {
                
                if (CheckIfDeviceStatusMatch(UploadsAndDownloads.DEVICE_STATUS.ATML_FIRMWARE_DSP_FIRMWARE, 50))
                {
                     
                    // Once the status matches, the link is dropped and opened again. A failed
                    // connect returns false with the drive's error text.
                    model.Communication.Disconnect();
                    IDriveErrorObject errorObj;
                    if (!model.Communication.Connect(out errorObj))
                    {
                        error = (errorObj as DriveErrorObject).GetRelevantDescription();
                        return false;
                    }
                    error = null;
                    return true;

                }
                Thread.Sleep(timeout);
            }

            error = "Failed to download Firmware";
            return false;
        }
        /// <summary>
        /// Tries up to five status reads. It sleeps timeout after each read, including the one that
        /// matches, so even an immediate match costs one sleep.
        /// </summary>
        private bool CheckIfDeviceStatusMatch(UploadsAndDownloads.DEVICE_STATUS ds, int timeout)
        {
            bool matched = false;
            int cnt = 0;
            while (!matched && cnt < 5)
            {
                matched = DeviceStatusMatch(ds);
                cnt++;
                Thread.Sleep(timeout);
            }

            return matched;
        }
        /// <summary>
        /// Disconnects and turns any exception into FAILED. It then waits timeout × max_try_count
        /// in steps of timeout, showing progress, and connects again. With 500 and 20 it sleeps 20
        /// times and the percent goes 0, 5, … 95 before Reconnecting sets it to -1.
        /// </summary>
        private bool InternalReconnect(int timeout, int max_try_count)
        {

            model.Description = "Disconnecting";
            
            int waited = timeout * max_try_count;
            int wait;
            try
            {
                model.Communication.Disconnect();
            }
            catch (Exception ex)
            {
                model.ChangeDescriptionWithoutEvent(ex.Message);
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                return false;
            }


            model.Percent = 0;
            for (wait = 0; wait < waited; wait += timeout)
            {
                Thread.Sleep(timeout);
                model.Percent = (int)(((double)wait / (double)waited) * 100);
            }

            model.Description = "Reconnecting"; model.Percent = -1;

            IDriveErrorObject errorObj;
            if (!model.Communication.Connect(out errorObj))
            {
                model.Percent = 0;
                model.ChangeDescriptionWithoutEvent((errorObj as DriveErrorObject).GetRelevantDescription());
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one PAL section chosen by hardware type and the 1-based PalSection. Any exception,
        /// such as the reader failing or settings not being PalSettings, is caught and reported as
        /// FAILED.
        /// </summary>
        private void startDownloadPal()
        {
            try
            {
                // Over RS232, the product info must allow PAL download. Otherwise the download
                // fails before STARTED is set.
                if(model.Communication is DriveRS232Communication && // RS232 Limitation
                    !model.Communication.ProductInfo.IsSupportRs232PalDownload)
                {
                    model.ChangeDescriptionWithoutEvent("Downloading PAL via RS232 is not available to this device");
                    model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                    return;
                }

                model.OperationStatus = OPERATION_STATUS.STARTED;

                var reader = new GoldFirmwareReader(model.StorePath);

                byte[] pal_data = null;

                PalSettings settings = model.Settings as PalSettings;

                switch (settings.HardwareType)
                {
                    //Verify that the pal section does exist on the PAL that was read.
                    case HardwareType.SCORE:
                        {
                            // PalSection is 1-based: with NumberPal 3, section 3 reads Pals[2],
                            // and 0 or 4 is rejected.
                            if (settings.PalSection < 1 || settings.PalSection > reader.SectionPalScore.NumberPal)
                            {
                                model.ChangeDescriptionWithoutEvent(HardwareType.SCORE.ToString() + " Wrong PAL Section");
                                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                return;
                            }
                            else
                            {
                                
                                pal_data = reader.SectionPalScore.Pals[settings.PalSection - 1].Data;
                            }
                            break;
                        }
                    case HardwareType.GCONA:
                        {
                            if (settings.PalSection < 1 || settings.PalSection > reader.SectionPalA.NumberPal)
                            {
                                model.ChangeDescriptionWithoutEvent(HardwareType.GCONA.ToString() + " Wrong PAL Section");
                                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                return;
                            }
                            else
                            {
                                pal_data = reader.SectionPalA.Pals[settings.PalSection - 1].Data;
                            }
                            break;
                        }
                    case HardwareType.GCONC:
                        {
                            if (settings.PalSection < 1 || settings.PalSection > reader.SectionPalC.NumberPal)
                            {
                                model.ChangeDescriptionWithoutEvent(HardwareType.GCONC.ToString() + " Wrong PAL Section");
                                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                return;
                            }
                            else
                            {
                                pal_data = reader.SectionPalC.Pals[settings.PalSection - 1].Data;
                            }
                            break;
                        }
                    case HardwareType.GCONE:
                        {
                            if (settings.PalSection < 1 || settings.PalSection > reader.SectionPalE.NumberPal)
                            {
                                model.ChangeDescriptionWithoutEvent(HardwareType.GCONE.ToString() + " Wrong PAL Section");
                                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                                return;
                            }
                            else
                            {
                                pal_data = reader.SectionPalE.Pals[settings.PalSection - 1].Data;
                            }
                            break;
                        }
                    default:
                        {
                            model.ChangeDescriptionWithoutEvent("PAL Undefined");
                            model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                            return;
                        }
                }

                

                // DownloadDataArray has already set the failure or cancel status, so the method
                // just returns.
                if(!DownloadDataArray(pal_data, INTERNAL_DOWNLOAD_TYPE.PAL))
                {
                    return;
                }

                model.Percent = 100;
                model.ChangeDescriptionWithoutEvent(LibraryErrorDescriptions.Succeed + ". Please reboot the drive");
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FINISHED;

            }

            catch (Exception ex)
            {
                model.ChangeDescriptionWithoutEvent(ex.Message);
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
            }
        }

        /// <summary>
        /// Sends the parameter file as DRIVE_APPLICATION data. If LoadToRAM is set, it then sends
        /// SV and LD in that order, each with a 1-second timeout. Either command failing stops the
        /// run with the drive's error text.
        /// </summary>
        private void startDownloadParametersBinary()
        {
            try
            {
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.STARTED;
                var reader = new ParametersBinReader(model.StorePath);


                if (!DownloadDataArray(reader.Parameters , INTERNAL_DOWNLOAD_TYPE.DRIVE_APPLICATION))
                {
                    return;
                }

                // If Settings is not DownloadBinSettings, this throws NullReferenceException,
                // which the catch below reports as FAILED after the data has already been sent.
                if((model.Settings as DownloadBinSettings).LoadToRAM)
                {
                    model.Description = "Load parameters from flash to RAM after downloading";
                    IDriveErrorObject err;
                    string response;
                    if(!model.Communication.SendCommandAnalizeError("SV", out response, out err, 1000))
                    {
                        model.ChangeDescriptionWithoutEvent("Load parameters from flash to RAM. Error = " + (err as DriveErrorObject).GetRelevantDescription());
                        model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                        return;
                    }

                    if (!model.Communication.SendCommandAnalizeError("LD", out response, out err, 1000))
                    {
                        model.ChangeDescriptionWithoutEvent("Load parameters from flash to RAM. Error = " + (err as DriveErrorObject).GetRelevantDescription());
                        model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
                        return;
                    }
                }

                
                model.Percent = 100;
                model.ChangeDescriptionWithoutEvent(LibraryErrorDescriptions.Succeed);
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FINISHED;

            }

            catch (Exception ex)
            {
                model.ChangeDescriptionWithoutEvent(ex.Message);
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
            }
        }

        /// <summary>
        /// Sends the program image with the reader's checksum. DownloadDataArray sends that
        /// checksum in the CC= command after the termination packet.
        /// </summary>
        private void startDownloadProgram()
        {
            try
            {
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.STARTED;
                var reader = new ProgramImageReader(model.StorePath);


                if (!DownloadDataArray(reader.Image, INTERNAL_DOWNLOAD_TYPE.DOWNLOAD_PROGRAM_SECTOR_DIRECTLY, reader.Checksum))
                {
                    return;
                }

                model.Percent = 100;
                model.ChangeDescriptionWithoutEvent(LibraryErrorDescriptions.Succeed);
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FINISHED;

            }

            catch (Exception ex)
            {
                model.ChangeDescriptionWithoutEvent(ex.Message);
                model.OperationStatus = UploadsAndDownloads.OPERATION_STATUS.FAILED;
            }
        }
    }
}
