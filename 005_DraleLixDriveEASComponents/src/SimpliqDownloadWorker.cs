/*
 * Sends a download to a drive over the model's command link, choosing a path from the model's
 * operation type: binary parameters, a program image, or firmware. DoWork stores the model in
 * updownModel, and every other method reads and writes progress percent, description, status and
 * the Communication channel through it. Raw data goes out in chunks through DownloadPortion, which
 * sets LP[1] to the target address and then sends a "DL##" command carrying hex data, an Esc
 * character and a checksum. DownloadDataArray and DownloadFirmwareImage loop over it, advancing
 * the address. Firmware goes as DSP1 records, an encoder check, optional DSP2 records, then three
 * flash images. On a failure the methods set a description and FAILED status and stop the
 * sequence.
 */
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// DoWork is the entry point, and all private methods depend on updownModel, which only DoWork
    /// assigns, so none of them may run before it.
    /// </summary>
    public class SimpliqDownloadWorker : Worker
    {
        /// <summary>
        /// Shared by all methods as the single place where progress, status, description and the
        /// communication object live during one operation.
        /// </summary>
        protected UploadDownloadModel updownModel;
        
        /// <summary>
        /// Chunk size in bytes for parameter and program downloads; DownloadFirmwareImage computes
        /// its own local chunk size under the same name, which hides this field there.
        /// </summary>
        private readonly uint portionMaxSize = 100;

        protected override void DoWork(IUploadDownloadModel model)
        {
            // The model must be an UploadDownloadModel: the as-cast yields null for any other
            // type, and the next assignment would then throw a NullReferenceException.
            updownModel = model as UploadDownloadModel;
            // set the state on start work
            updownModel.Percent = 0;
            // The firmware path later replaces this text with "Starting"; the other paths keep it
            // until their own steps change it.
            updownModel.Description = "Downloading";
            // Only the starting state is set here; the start methods set FINISHED, FAILED or
            // CANCELED themselves.
            updownModel.OperationStatus = OPERATION_STATUS.STARTED;

            // download according to mode
            switch (updownModel.OperationType)
            {
                // UNKNOWN, DOWNLOAD_TXT_PARAMS and unlisted values start nothing, so the status
                // stays STARTED.
                case OPERATION_TYPE.UNKNOWN:
                    break;
                case OPERATION_TYPE.DOWNLOAD_BIN_PARAMS:
                    StartDownloadBinParams();
                    break;
                case OPERATION_TYPE.DOWNLOAD_FW:
                    StartDownloadFirmware();
                    break;
                case OPERATION_TYPE.DOWNLOAD_PROGRAM:
                    StartDownloadProgram();
                    break;
                case OPERATION_TYPE.DOWNLOAD_TXT_PARAMS:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Download a portion for download
        /// </summary>
        /// <param name="WriteAddr">The address to write</param>
        /// <param name="SizePortion">The size of the portion</param>
        /// <param name="data">The portion needed to download</param>
        /// <returns>True if succeed false if not</returns>
        private bool DownloadPortion(uint WriteAddr, uint SizePortion, byte[] data)
        {
            // Base timeout in milliseconds: the address command waits 1000 ms and the data command
            // waits ten times longer, 10000 ms.
            const int timeout = 1000;
            string strResponse, strCmd;
            IDriveErrorObject error;

            // The address goes out in decimal, and it is set again before every chunk, so each
            // chunk costs two round trips to the drive.
            strCmd = "LP[1]=" + WriteAddr.ToString();
            bool isSucceed = updownModel.Communication.SendCommandAnalizeError(strCmd, out strResponse, out error, timeout);
            if (!isSucceed)
            {
                // The drive's error object is cast to DriveErrorObject to get its relevant
                // description; the description is set first and the FAILED status after it.
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return false;
            }

            //-- Calculate the CheckSum --//
            byte[] CheckSumArray = new byte[data.Length + 4];
            CheckSumArray[0] = 0x44;	//D
            CheckSumArray[1] = 0x4C;   //L
            CheckSumArray[2] = 0x23;   //#
            CheckSumArray[3] = 0x23;   //#
            for (int i = 0; i < data.Length; i++)
            {
                CheckSumArray[i + 4] = data[i];
            }

            // The 16-bit result is later written as exactly four uppercase hex digits, so a value
            // of 0x1A2B appears as "1A2B".
            UInt16 checksum = DataConverter.CalcCheckSum(CheckSumArray, true);
            //---------------------------//

            string pData = DataConverter.ConvertFromBinHexFormat(data);
            char Esc = '\u001B';


            // The command layout is "DL##", then the hex payload, then the Esc character, then the
            // four-digit checksum; the Esc character separates data from checksum.
            strCmd = "DL##" + pData + StringConverter.ToString(Esc) + StringConverter.ToString(checksum, "X4");
            // The longer timeout here covers the data write itself, as opposed to the short
            // address command.
            isSucceed = updownModel.Communication.SendCommandAnalizeError(strCmd, out strResponse, out error, timeout * 10);
            if (!isSucceed)
            {
                // A link failure gets a fixed message; any other error uses the drive's own
                // description.
                if (error.LibraryErrorCode == (int)DRIVE_ERRORS.COMMUNICATION_ERROR)
                {
                    updownModel.ChangeDescriptionWithoutEvent("Communication Failure");
                }
                else
                {
                    updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                }
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get an general array and download it to the drive
        /// </summary>
        /// <param name="portionMaxSize">The max portion to download</param>
        /// <param name="data">The general data to download</param>
        /// <param name="writeAddr">The start address of the download</param>
        /// <param name="maxPercentage">The percentage which this method is allowed to put it into the urmodel</param>
        /// <returns>True if succeed false if not</returns>
        private bool DownloadDataArray(uint portionMaxSize, byte[] data, uint writeAddr, int maxPercentage = 99)
        {
            // declarations
            int initialPercent = updownModel.Percent;
            // Offset into data; writeAddr advances by the same amount on each success, so the
            // drive address and the array offset stay in step.
            uint nextIndex = 0;
            // Full chunks reuse this buffer, and only the shorter last chunk gets a new,
            // exact-size array, because DownloadPortion hashes and sends data.Length bytes rather
            // than SizePortion.
            byte[] partArray = new byte[portionMaxSize];

            // An empty array skips the loop and returns true without sending anything.
            while (nextIndex < data.Length)
            {
                // Cancel is checked only between chunks, so a chunk already sent finishes first;
                // the description is left as it was.
                if (updownModel.cancelProcess)
                {
                    updownModel.OperationStatus = OPERATION_STATUS.CANCELED;
                    return false;
                }

                uint PortionDownloadSize;
                // Example with portionMaxSize 100 and 250 bytes: chunks of 100, 100 and 50, the
                // last one copied into a new 50-byte array.
                if (data.Length - nextIndex >= portionMaxSize)
                {
                    PortionDownloadSize = portionMaxSize;
                }
                else
                {
                    PortionDownloadSize = (uint)data.Length - nextIndex;
                    partArray = new byte[PortionDownloadSize];
                }

                for (int i = 0; i < PortionDownloadSize; i++)
                {
                    partArray[i] = data[nextIndex + i];
                }
                    

                // On success both pointers move past the chunk; on failure DownloadPortion has
                // already set the description and the FAILED status.
                if (DownloadPortion(writeAddr, PortionDownloadSize, partArray))
                {
                    // increase the percentage
                    writeAddr += PortionDownloadSize;
                    nextIndex += PortionDownloadSize;
                    // Progress starts from the percent on entry. Example: starting at 8 with
                    // maxPercentage 90, after 125 of 250 bytes it is 8 + 0.5 * 90 = 53, and it
                    // ends at 98; the int cast truncates.
                    updownModel.Percent = (int)(initialPercent + ((double)nextIndex / data.Length) * maxPercentage);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The start method for download bin parameters
        /// </summary>
        private void StartDownloadBinParams()
        {
            // get address to download
            uint downloadAddress;
            IDriveErrorObject error;
            // The address is fetched before the file is read or the flash is erased, so a bad
            // reply stops the operation before anything is changed on the drive.
            if (!GetParametersAddressToDownload(out downloadAddress, out error))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            // read from file
            ParametersBinReader reader = new ParametersBinReader(updownModel.StorePath);
            // Only the parameter bytes go through DownloadDataArray; the header built below is
            // sent separately as one chunk.
            byte[] paramsData = reader.Parameters;
            PARAMHEADER_STRUCT dataHeaderToDownload = new PARAMHEADER_STRUCT();
            // All three header fields are converted to little-endian before being serialized.
            dataHeaderToDownload.cs = DataConverter.convertBig2LittelEndian(reader.Checksum);
            dataHeaderToDownload.real_cs = DataConverter.convertBig2LittelEndian((ushort)0xAA55);
            // The length field holds half the parameter byte length, e.g. 200 bytes gives 100,
            // truncated to 16 bits by the ushort cast.
            dataHeaderToDownload.length = DataConverter.convertBig2LittelEndian((ushort)(reader.ParametersLength / 2));
            // Progress steps are 1, 5 and 8 before the data loop, which adds up to 90 for 98 in
            // total, then 100 at the end.
            updownModel.Percent = 1;
            // The erase must run after the address query and before the header write, so the new
            // header and parameters land in cleared flash.
            if (!PrepareToParametersDownload(out error))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            updownModel.Percent = 5;
            // download the param header
            byte[] headerData = dataHeaderToDownload.ToByteArray();
            // The header is written at the queried address in a single chunk, whatever its size,
            // and the parameters follow directly after it.
            if (!DownloadPortion(downloadAddress, (uint)headerData.Length, headerData))
            {
                // No status is set here because DownloadPortion already set FAILED and the
                // description.
                return;
            }
            updownModel.Percent = 8;
            // download the rest of the params

            downloadAddress += (uint)headerData.Length;
            // Given 90 percent of the range, starting from 8.
            if (!DownloadDataArray(portionMaxSize, paramsData, downloadAddress, 90))
            {
                return;
            }
            // load to ram if needed
            updownModel.Description = "Loading parameters from flash to RAM";
            string strResponse;
            // The settings must be DownloadBinSettings, or the cast throws InvalidCastException;
            // because of short-circuit evaluation, "LD" is sent only when LoadToRAM is true.
            if (((UploadsAndDownloads.DownloadBinSettings)updownModel.Settings).LoadToRAM && 
                !updownModel.Communication.SendCommandAnalizeError("LD", out strResponse, out error, 10000))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            updownModel.Percent = 100;
            updownModel.Description = Properties.LibraryErrorDescriptions.Succeed;
            updownModel.OperationStatus = OPERATION_STATUS.FINISHED;

        }

        /// <summary>
        /// Gets the parameters address which is needed to be used by the communication
        /// </summary>
        /// <param name="address">The address of the parameters will be passed here</param>
        /// <param name="error">If there's an error the error object will be passed here</param>
        /// <returns>True if succeed, false if failed</returns>
        private bool GetParametersAddressToDownload(out uint address, out IDriveErrorObject error)
        {
            // Stays 0 on every failure path, so callers must check the return value before using
            // it.
            address = 0;
            string strResponse;
            // set LP[1] to the parameters space request
            bool result = updownModel.Communication.SendCommandAnalizeError("LP[1]=84", out strResponse, out error, 2500);
            if (!result)
            {
                return false;
            }
            // set the data type request
            result = updownModel.Communication.SendCommandAnalizeError("LP[2]=4", out strResponse, out error, 2500);
            if (!result)
            {
                return false;
            }
            // send list query
            result = updownModel.Communication.SendCommandAnalizeError("LS", out strResponse, out error, 2500);
            if (!result)
            {
                return false;
            }
            // get the address
            char separator = '\u001B';
            int end = -1;
            end = strResponse.IndexOf(separator);
            if (end < 0)
            {
                error = new DriveErrorObject { LibraryErrorCode = (int)DRIVE_ERRORS.UNEXPECTED_REPLY_FROM_DRIVE, LibraryErrorDescription = "Cannot get the address for download" };
                return false;
            }
            // Text before the separator is converted to bytes, reordered by InvertSwap_4, turned
            // back into hex and parsed as a hex uint.
            string strHex = strResponse.Substring(0, end);
            try
            {
                byte[] data = DataConverter.ConvertFromHexBinFormatToByteArray(strHex);
                data = DataConverter.InvertSwap_4(data);
                string hexData = DataConverter.ConvertFromBinHexFormat(data);
                // Any exception in this block, such as bad hex or more than eight hex digits
                // overflowing UInt32, ends in the same error as a missing separator.
                address = UInt32.Parse(hexData, NumberStyles.HexNumber);
            }
            catch (Exception)
            {
                error = new DriveErrorObject { LibraryErrorCode = (int)DRIVE_ERRORS.UNEXPECTED_REPLY_FROM_DRIVE, LibraryErrorDescription = "Cannot get the address for download" };
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prepare to the parameters download
        /// </summary>
        /// <param name="err">If there's an error the error object will be passed here</param>
        /// <returns>True if succeed, false if failed</returns>
        private bool PrepareToParametersDownload(out IDriveErrorObject err)
        {
            string strCmd, strRes;
            
            // The pattern is: read WS[6], write that exact reply into TP[6], erase with clrfls,
            // then set TP[6]=0. The DSP2 and firmware-image paths use the same sequence.
            strCmd = "WS[6]";
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out err, 500))
            {
                return false;
            }

            // The reply is inserted verbatim, so it must be a value the drive accepts back as a
            // TP[6] assignment.
            strCmd = "TP[6]=" + strRes;
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out err, 500))
            {
                return false;
            }

            // The integer is concatenated into the text, producing "clrfls(4)"; the erase gets a
            // longer 5000 ms timeout than the 500 ms used for the other steps.
            strCmd = "clrfls(" + 4 + ")";
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out err, 5000))
            {
                return false;
            }

            strCmd = "TP[6]=0";
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out err, 500))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The start method for Download Program
        /// </summary>
        private void StartDownloadProgram()
        {
            // send the command CP to clear the area of the program
            updownModel.Percent = 1;
            string strResponse;
            IDriveErrorObject errorObject;
            // The program area is cleared first; a 100 ms pause follows before the address query.
            if (!updownModel.Communication.SendCommandAnalizeError("CP", out strResponse, out errorObject, 2500)) 
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)errorObject).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            updownModel.Percent = 4;
            Thread.Sleep(100);

            // request for download address
            updownModel.Percent = 6;
            // Unlike the parameter path, the address reply is parsed directly as a number, with no
            // separator or byte reordering.
            if (!updownModel.Communication.SendCommandAnalizeError("LP[3]", out strResponse, out errorObject, 500)) 
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)errorObject).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            uint address = StringConverter.ParseUint32(strResponse);
            updownModel.Percent = 8;

            // open the file into memory
            BinaryReader file = new BinaryReader(File.Open(updownModel.StorePath, FileMode.Open));
            byte[] FileData = new byte[file.BaseStream.Length];
            file.Read(FileData, 0, (int)file.BaseStream.Length);
            file.Close();
            updownModel.Percent = 10;

            // download the program
            if (!DownloadDataArray(portionMaxSize, FileData, address, 89))
            {
                return;
            }

            //--Start Calculating CheckSum--//
            int CheckSum;
            string error; 

            // The checksum is computed after the data is on the drive, so a failure here leaves
            // the downloaded program in place with a FAILED status.
            if (!ProgramImgChecksumCalc.CalcChecksum(FileData, out CheckSum, out error))
            {
                updownModel.ChangeDescriptionWithoutEvent(error);
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            // The checksum is byte-reordered and converted to little-endian, then sent in decimal
            // through string concatenation in the "CC=" command.
            CheckSum = DataConverter.InvertSwap_4(CheckSum);
            CheckSum = DataConverter.convertBig2LittelEndian(CheckSum);
            //--End Calculating CheckSum--//

            // download CheckSum
            if (!updownModel.Communication.SendCommandAnalizeError("CC=" + CheckSum,out strResponse,out errorObject, 1000))
            {
                // This path uses the error's ErrorDescription, while the others use
                // GetRelevantDescription.
                updownModel.ChangeDescriptionWithoutEvent(errorObject.ErrorDescription);
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            // finish download
            updownModel.Percent = 100;
            updownModel.ChangeDescriptionWithoutEvent(Properties.LibraryErrorDescriptions.Succeed);
            updownModel.OperationStatus = OPERATION_STATUS.FINISHED;
        }
        
        /// <summary>
        /// Reads WS[30] and takes bits 5 to 7. Example: a reply of 0xA0 (160) shifts to 5, masks to
        /// 5, and gives true; 0x20 gives 1 and false.
        /// </summary>
        private bool AbsoluteEncoderCheck(IDriveCommunication comm, out bool isAbsoluteEncoder, out string error)
        {
            IDriveErrorObject errorObj;
            string response;
            if (!comm.SendCommandAnalizeError("WS[30]", out response, out errorObj,2000))
            {
                // The error text comes from the error object's ToString, not from
                // GetRelevantDescription.
                error = errorObj.ToString();
                isAbsoluteEncoder = false;
                return false;
            }
            uint intResponse;
            try
            {
                // Any parse exception is turned into a fixed message, and the method returns
                // false.
                intResponse = UploadsAndDownloads.DataConverter.ParseAnyFormatToUint(response);
            }
            catch (Exception)
            {
                error = "Unexpected reply from the drive";
                isAbsoluteEncoder = false;
                return false;
            }

            error = null;
            isAbsoluteEncoder = ((intResponse >> 5) & 0x0007) == 5;
            return true;
        }
        
        /// <summary>
        /// Start the download firmware in case of hardware with 2 DSP.
        /// </summary>
        protected void StartDownloadFirmware()
        {
            //start work
            updownModel.Description = "Starting";
            // -1 is set while no fraction is computed; later steps reset it to 0 before counting.
            updownModel.Percent = -1;
            SimpliqFirmwareReader fileReader = new SimpliqFirmwareReader(updownModel.StorePath);

            // If the reader fails to initialize, nothing is sent to the drive.
            if (!fileReader.Init())
            {
                updownModel.ChangeDescriptionWithoutEvent("The file is corrupted");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            // Write the file to DSP1
            
            if (DownloadFirmwareToDSP1(fileReader) != SimpliqDownloadFirmwareAck.Load_Finish)
            {
                updownModel.ChangeDescriptionWithoutEvent("The Download for DSP1 failed");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            // checks if the drive is SimplIQ-Absolute
            bool isAbsoluteSimplIq;
            string error;
            // The encoder check runs only after DSP1 is loaded; its failure sets Percent to 0 and
            // a description that raises events.
            if (!AbsoluteEncoderCheck(updownModel.Communication, out isAbsoluteSimplIq, out error))
            {
                updownModel.Description = error;
                updownModel.Percent = 0;
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            
            // DSP2 is loaded only when the check reports an absolute encoder; otherwise the flow
            // goes straight to the flash images.
            if (isAbsoluteSimplIq && DownloadFirmwareToDSP2(fileReader) != SimpliqDownloadFirmwareAck.Load_Finish)
            {
                updownModel.Description = "The Download for DSP2 failed";
                updownModel.Percent = 0;
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            
            // This method sets no final status itself; DownloadFlashSectors sets FINISHED or
            // FAILED.
            DownloadFlashSectors(fileReader);

        }

        /// <summary>
        /// Write the file to the DSP1 flash
        /// </summary>
        internal virtual UploadsAndDownloads.SimpliqDownloadFirmwareAck DownloadFirmwareToDSP1(SimpliqFirmwareReader fileReader)
        {
            IDriveErrorObject error;

            // Starts as Load_Fail so early exits return a value that the caller treats as failure.
            SimpliqDownloadFirmwareAck ack= SimpliqDownloadFirmwareAck.Load_Fail;

            // Start *************************************************

            if (!updownModel.Communication.SendCommandAnalizeError("DF", out string strResponse, out error, 5000))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return ack;
            }

            // A fixed 7-second wait after "DF", before any record is sent.
            System.Threading.Thread.Sleep(7000);

            // Stage #1 ***********************************************

            updownModel.Description = "Step 1";
            updownModel.Percent = 0;


            // Transfer file records.

            DriveRS232Communication comm = updownModel.Communication as DriveRS232Communication;

            // Record transfer needs the RS232 communication type; any other type fails here with
            // no records sent.
            if(comm == null)
            {
                updownModel.ChangeDescriptionWithoutEvent("Wrong communication type");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return ack;
            }

            string currentLine;
            byte[] tempArray;
            int i = 0;


            // Each record in the DSP1 list is sent as one line with a 2000 ms timeout, in file
            // order.
            for (int line = 0; line < fileReader.DSP1.Count; line++)
            {
                currentLine = fileReader.DSP1[line] as string;
                tempArray = new byte[currentLine.Length];

                for (i = 0; i < currentLine.Length; i++)
                {
                    tempArray[i] = (byte)currentLine[i];
                }

                strResponse = string.Empty;

                string sendError;
                if (!comm.SendSimpliqRecords(currentLine, out ack, out sendError, 2000))
                {
                    updownModel.ChangeDescriptionWithoutEvent(sendError);
                    updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                    return ack;
                }

                if (ack == SimpliqDownloadFirmwareAck.ACK || ack == SimpliqDownloadFirmwareAck.NACK)
                {
                    updownModel.Percent = (int)((line / (double)fileReader.DSP1.Count) * 100);
                }
                else
                {
                    if (ack == SimpliqDownloadFirmwareAck.Load_Fail)
                    {
                        updownModel.ChangeDescriptionWithoutEvent("SendData Error");
                        updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                        return ack;
                    }
                    else if (ack == SimpliqDownloadFirmwareAck.Load_Finish)
                    {
                        // On Load_Finish the method waits 4 seconds and returns at once, so any
                        // remaining lines are not sent.
                        updownModel.Description = "Waiting";
                        updownModel.Percent = -1;
                        Thread.Sleep(4000);
                        return ack;
                    }
                }
            }
            // Reached when the list ends without Load_Finish; the last ack is returned, or
            // Load_Fail for an empty list, and the caller treats either as failure.
            return ack;

        }

        /// <summary>
        /// Write the file to the DSP2 flash
        /// </summary>
        internal virtual SimpliqDownloadFirmwareAck DownloadFirmwareToDSP2(SimpliqFirmwareReader fileReader)
        {
            string currentLine;
            int i = 0;
            // Stage #2 ***********************************************
            updownModel.Description = "Preparing step 2";
            updownModel.Percent = -1;
            // The same WS[6], TP[6], clrfls, TP[6]=0 preparation as for parameters, but erasing
            // with clrfls(1) and with 1000 ms timeouts; errors use ToString.
            string strCmd = "WS[6]";

            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out string strRes, out IDriveErrorObject error, 1000))
            {
                updownModel.ChangeDescriptionWithoutEvent(error.ToString());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return SimpliqDownloadFirmwareAck.Load_Fail;
            }
            strCmd = "TP[6]=" + strRes;

            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out error, 1000))
            {
                updownModel.ChangeDescriptionWithoutEvent(error.ToString());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return SimpliqDownloadFirmwareAck.Load_Fail;
            }

            strCmd = "clrfls(1)";

            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out error, 1000))
            {
                updownModel.ChangeDescriptionWithoutEvent(error.ToString());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return SimpliqDownloadFirmwareAck.Load_Fail;
            }

            strCmd = "TP[6]=0";

            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out error, 1000))
            {
                updownModel.ChangeDescriptionWithoutEvent(error.ToString());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return SimpliqDownloadFirmwareAck.Load_Fail;
            }
            // Start ***************************************************

            strCmd = "DS";

            // "DS" starts the DSP2 transfer and is followed by the same fixed 7-second wait as
            // DSP1.
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out error, 5000))
            {
                updownModel.ChangeDescriptionWithoutEvent(error.ToString());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return SimpliqDownloadFirmwareAck.Load_Fail;
            }

            System.Threading.Thread.Sleep(7000);

            // Stage #2 ***********************************************
            updownModel.Description = "step 2";
            updownModel.Percent = 0;

            // Transfer file records.

            DriveRS232Communication comm = (DriveRS232Communication)updownModel.Communication;

            for (int line = 0; line < fileReader.DSP2.Count; line++)
            {
                currentLine = fileReader.DSP2[line] as string;
                byte[] tempArray = new byte[currentLine.Length];

                for (i = 0; i < currentLine.Length; i++)
                {
                    tempArray[i] = (byte)currentLine[i];
                }

                strRes = string.Empty;

                if (!comm.SendSimpliqRecords(currentLine, out SimpliqDownloadFirmwareAck ack, out string sendError, 2000))
                {
                    updownModel.ChangeDescriptionWithoutEvent(sendError);
                    updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                    return SimpliqDownloadFirmwareAck.Load_Fail;
                }


                if (ack == SimpliqDownloadFirmwareAck.ACK || ack == SimpliqDownloadFirmwareAck.NACK)
                {
                    // Progress uses the same line-based formula as DSP1.
                    updownModel.Percent = (int)((line / (double)fileReader.DSP2.Count) * 100);
                }
                else
                {
                    if (ack == SimpliqDownloadFirmwareAck.Load_Fail)
                    {
                        updownModel.ChangeDescriptionWithoutEvent("SendData Error");
                        updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                        return SimpliqDownloadFirmwareAck.Load_Fail;
                    }
                    else if (ack == SimpliqDownloadFirmwareAck.Load_Finish)
                    {
                        // Load_Finish waits 4 seconds and leaves the loop; any remaining lines are
                        // not sent.
                        Thread.Sleep(4000);
                        break;
                    }
                }
            }

            // Returns Load_Finish after the loop, whether it ended through Load_Finish or by
            // reaching the end of the list.
            return SimpliqDownloadFirmwareAck.Load_Finish;
        }

        /// <summary>
        /// Download the firmware flash images;
        /// </summary>
        private void DownloadFlashSectors(SimpliqFirmwareReader fileReader)
        {
            // download personality
            updownModel.Description = "Download Personality";
            updownModel.Percent = -1;

            // Images go in a fixed order: personality at address 0, then factory, then password.
            // TP[6]=0 is sent after each one.
            if (!DownloadFirmwareImage(0, fileReader.PersonalityPart, SimplIQFlash_Sectors.PERSONALITY))
            {
                return;
            }
            // configure the flash to write next time
            string strRes;
            // This same command text is reused after all three images.
            string strCmd = "TP[6]=0";

            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out IDriveErrorObject error, 5000))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            
            // download the Factory program 
            updownModel.Description = "Download Factory Part";
            updownModel.Percent = -1;

            // The factory and password addresses come from the reader as text and are parsed with
            // ParseUint32.
            uint FactoryPartAddress = DraleLix.Drive.EASComponents.UploadsAndDownloads.StringConverter.ParseUint32(fileReader.FactoryPartAddress);

            if (!DownloadFirmwareImage(FactoryPartAddress, fileReader.FactoryPart, SimplIQFlash_Sectors.FACTORY_PROG))
            {
                return;
            }
            // configure the flash to write next time
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd,out strRes, out error, 5000))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            // download the Factory Password 
            updownModel.Description = "Download Password Part";
            updownModel.Percent = -1;

            uint PasswordPartAddress = DraleLix.Drive.EASComponents.UploadsAndDownloads.StringConverter.ParseUint32(fileReader.PasswordPartAddress);

            if (!DownloadFirmwareImage(PasswordPartAddress, fileReader.PasswordPart, SimplIQFlash_Sectors.PASSWORD))
            {
                return;
            }
            // configure the flash to write next time
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out error, 5000))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            // succeed
            updownModel.Description = "Completed successfully, Please reboot the drive";
            updownModel.OperationStatus = OPERATION_STATUS.FINISHED;
        }

        /// <summary>
        /// Download firmware image to drive flash sectors
        /// </summary>
        /// <param name="flashAddress">Flash address to download</param>
        /// <param name="data">Data to download</param>
        /// <param name="FlashSector">Sector to write data to</param>
        private bool DownloadFirmwareImage(uint flashAddress, string data, SimplIQFlash_Sectors FlashSector)
        {
            string strCmd;
            string strRes;
            // configure the drive to write the area which is asked by the function
            strCmd = "WS[6]";
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out IDriveErrorObject error, 5000))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return false;
            }
            strCmd = "TP[6]=" + strRes;
            if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out error, 1000))
            {
                updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return false;
            }
            // clear the sector if asked to
            switch (FlashSector)
            {
                // PASSWORD and NOT_CLEAR skip the erase; any other sector is erased by passing the
                // enum's integer value to clrfls.
                case SimplIQFlash_Sectors.NOT_CLEAR:
                case SimplIQFlash_Sectors.PASSWORD:
                    break;
                default:
                    {
                        strCmd = "clrfls(" + (int)FlashSector + ")";
                        if (!updownModel.Communication.SendCommandAnalizeError(strCmd, out strRes, out error, 6000))
                        {
                            updownModel.ChangeDescriptionWithoutEvent(((DriveErrorObject)error).GetRelevantDescription());
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return false;
                        }
                    }
                    break;
            }
            // convert the image into bytes
            byte[] dataArray = new byte[0];
            int fullLength = 0;
            // The three known sectors decode the hex text the same way; NOT_CLEAR passes the erase
            // switch but fails here as a wrong image type.
            switch (FlashSector)
            {
                case SimplIQFlash_Sectors.PERSONALITY:
                    {
                        dataArray = DataConverter.ConvertFromHexBinFormatToByteArray(data);
                        fullLength = dataArray.Length;
                    }
                    break;
                case SimplIQFlash_Sectors.FACTORY_PROG:
                    {
                        dataArray = DataConverter.ConvertFromHexBinFormatToByteArray(data);
                        fullLength = dataArray.Length;
                    }
                    break;
                case SimplIQFlash_Sectors.PASSWORD:
                    {
                        dataArray = DataConverter.ConvertFromHexBinFormatToByteArray(data);
                        fullLength = dataArray.Length;
                    }
                    break;
                default:
                    {
                        updownModel.ChangeDescriptionWithoutEvent(" Wrong Image Type " + ((int)FlashSector).ToString(CultureInfo.InvariantCulture));
                        updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                        return false;
                    }
            }
            // start the download
            updownModel.Percent = 0;
            // Devide the array into parts
            int length = (fullLength / 100) + 1;
            // This local hides the class field of the same name for the rest of the method.
            uint portionMaxSize = (uint)Math.Min(100, length);
            if ((portionMaxSize % 2) != 0)
            {
                portionMaxSize++;
            }
            uint nextIndex = 0;
            uint portionLength = 0;
            uint tempAddress = flashAddress;
            byte[] partArray = null;
            while (nextIndex < dataArray.Length)
            {
                // Only the final chunk can be shorter than portionMaxSize, and each chunk gets an
                // exact-size array.
                if (dataArray.Length - nextIndex < portionMaxSize)
                {
                    portionLength = (uint)(dataArray.Length - nextIndex);
                    
                }
                else
                {
                    portionLength = portionMaxSize;
                }

                partArray = new byte[portionLength];

                for (int i = 0; i < portionLength; i++)
                {
                    partArray[i] = dataArray[nextIndex + i];
                }

                // The description set by DownloadPortion is replaced with a generic message here.
                if (!DownloadPortion(tempAddress, portionLength, partArray))
                {
                    updownModel.ChangeDescriptionWithoutEvent("Download Portion Failed");
                    updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                    return false;
                }
                // increase pointers
                tempAddress += portionLength;
                nextIndex += portionLength;
                // Progress runs from 0 to 100 for each image separately, since fullLength equals
                // the decoded array length.
                updownModel.Percent = (int)(((double)nextIndex / fullLength) * 100);
            }
            return true;
        }
    }
}
