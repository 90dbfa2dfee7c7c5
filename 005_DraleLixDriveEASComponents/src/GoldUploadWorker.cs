/*
 * Reads regions of drive memory through text upload commands and saves them to a file as a
 * personality, a user program or binary parameters. DoWork first reads the 256-byte table at
 * 0x10000 and maps it onto NG_TOC. It then chooses an address and length for the requested
 * operation, reads that region and passes it to a writer. UploadDataFromAddress splits each region
 * into pieces of at most 120 bytes and fetches each one with the virtual UploadPortion, which
 * subclasses can replace. The updownModel field is set at the start of DoWork and is used by every
 * helper for progress, description, status and the cancel flag.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents
{
    internal class GoldUploadWorker : Worker
    {
        /// <summary>
        /// Assigned at the start of DoWork; every other method reads it, so none of them can run
        /// before DoWork.
        /// </summary>
        protected UploadDownloadModel updownModel;
        /// <summary>
        /// The table spans 0x10000 to 0x100ff inclusive, which is 256 bytes.
        /// </summary>
        private readonly uint TOC1_start = 0x10000;
        private readonly uint TOC1_finish = 0x100ff;
        /// <summary>
        /// The personality region starts right after the table.
        /// </summary>
        private readonly uint Personality_start = 0x10100;
        private readonly uint Params_start = 0x90000;
        private readonly uint Params_finish = 0x9FFFF;
        /// <summary>
        /// Upper limit in bytes for a single upload command.
        /// </summary>
        private readonly ushort PortionSize = 120;

        protected override void DoWork(IUploadDownloadModel model)
        {
            updownModel = model as UploadDownloadModel;
            updownModel.Percent = 0;
            updownModel.ChangeDescriptionWithoutEvent("Uploading");
            updownModel.OperationStatus = OPERATION_STATUS.STARTED;

            byte[] data = null;
            // The table read is weighted at 10, so Percent moves from 0 to 10 while it loads.
            data = UploadDataFromAddress(TOC1_start, TOC1_finish - TOC1_start + 1, 10);
            if (data == null)
            {
                return;
            }

            // The array is pinned so Marshal can read the struct straight from its bytes. The
            // handle is freed at once because PtrToStructure builds a separate struct value.
            GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            NG_TOC toc = (NG_TOC)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(NG_TOC));
            gch.Free();

            uint address = 0;
            uint size = 0;
            switch (model.OperationType)
            {
                case OPERATION_TYPE.UPLOAD_PERSONALITY:
                    {
                        address = Personality_start;
                        // The length is one less than startBinar1, so a value of 0x2000 would read
                        // 0x1FFF bytes starting at 0x10100.
                        size = toc.startBinar1 - 1;
                    }
                    break;
                case OPERATION_TYPE.UPLOAD_PROGRAM:
                    {
                        address = toc.startUserProgPart;
                        size = toc.maxLenUserProgPart;
                        // Before the program body is read, the word at program start + 16 must
                        // hold a real value.
                        if (!IsProgramInDebugMode(address))
                        {
                            updownModel.ChangeDescriptionWithoutEvent("Program is in Release mode or not exist");
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }
                    }break;
                case OPERATION_TYPE.UPLOAD_BIN_PARAMS:
                    {
                        UploadBinSettings settings = updownModel.Settings as UploadBinSettings;
                        // When SaveToFlash is set, SV is sent first so that the flash copy read
                        // below reflects the RAM values.
                        if (settings.SaveToFlash)
                        {
                            updownModel.Description = "Save parameters from RAM to flash before uploading";
                            IDriveErrorObject tmpErr;
                            string tmp;
                            if (!model.Communication.SendCommandAnalizeError("SV", out tmp, out tmpErr, 1000))
                            {
                                updownModel.ChangeDescriptionWithoutEvent("Save parameters from RAM to flash. Error = " + (tmpErr as DriveErrorObject).GetRelevantDescription());
                                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                                return;
                            }
                            updownModel.Description = "Uploading";
                        }

                        uint paramsStart = Params_start;
                        // The six-byte header holds three 16-bit values: bytes 0-1 are a word
                        // count, bytes 2-3 are the 0x55aa signature and bytes 4-5 are a stamp. All
                        // three are read after UploadPortion has swapped each byte pair.
                        uint paramsVectorSize = 6;
                        byte[] paramsVector = null;
                        paramsVector = UploadDataFromAddress(paramsStart, paramsVectorSize, 0);
                        if (paramsVector == null)
                        {
                            updownModel.ChangeDescriptionWithoutEvent("Failed to upload data from the Drive");
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }
                        UInt16 signature  = BitConverter.ToUInt16(new byte[] {paramsVector[2], paramsVector[3]}, 0);
                        if (signature != 0x55aa)
                        {
                            updownModel.Description = "Failed to upload data from the Drive";
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }

                        UInt16 parametersSize = BitConverter.ToUInt16(new byte[] { paramsVector[0], paramsVector[1] }, 0);
                        // Words are converted to bytes: 300 words gives 600 bytes, read from
                        // 0x90006. The product is stored in 16 bits, so counts above 32767 wrap.
                        parametersSize *= 2;
                        address = paramsStart + paramsVectorSize;
                        size = parametersSize;

                        UInt16 cmdStamp = BitConverter.ToUInt16(new byte[] { paramsVector[4], paramsVector[5] }, 0);
                    } break;

            }

            // The main read is weighted at 90 on top of the 10 already reached. Any operation type
            // not handled above leaves address and size at 0, which yields an empty array and then
            // FINISHED with nothing saved.
            data = UploadDataFromAddress(address, size, 90);
            if (data == null)
            {
                return;
            }

            switch (model.OperationType)
            {
                case OPERATION_TYPE.UPLOAD_PERSONALITY:
                    {
                        byte[] data2 = null;
                        // An offset of 0xFFFFFFFF means binary 5 is absent, and two 0xFF bytes
                        // stand in for it. Otherwise it is read from the personality region at its
                        // offset from text1.
                        if (toc.startBinar5 < 0xFFFFFFFF)
                        { data2 = UploadDataFromAddress(Personality_start + toc.startBinar5 - toc.startOFtext1, toc.lenBinar5, 0); }
                        else
                        { data2 = new byte[] { 0xff, 0xff }; }

                        if (data2 == null)
                        {
                            return;
                        }
                        string tmp;
                        IDriveErrorObject tmpErr;

                        // The VR reply is the version text. A VP reply is appended as " Pal: ..."
                        // only when VP succeeds, and a VP failure is ignored.
                        if (!model.Communication.SendCommandAnalizeError("VR", out tmp, out tmpErr, 500))
                        {
                            updownModel.ChangeDescriptionWithoutEvent(updownModel.Description = (tmpErr as DriveErrorObject).GetRelevantDescription());
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }

                        string str;
                        if (model.Communication.SendCommandAnalizeError("VP", out str, out tmpErr, 500))
                        {
                            tmp = string.Format("{0} Pal: {1}", tmp, str);
                        }

                        try
                        {
                            SavePersonalityToFile(model.StorePath, data, data2, toc, tmp);
                        }
                        catch (Exception ex)
                        {
                            updownModel.ChangeDescriptionWithoutEvent(ex.Message);
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }
                    } break;
                case OPERATION_TYPE.UPLOAD_BIN_PARAMS:
                    {
                        string toPrint;
                        IDriveErrorObject comErr;
                        // The VR version text is passed to the parameter writer.
                        if (!model.Communication.SendCommandAnalizeError("VR", out toPrint, out comErr, 500))
                        {
                            updownModel.ChangeDescriptionWithoutEvent(updownModel.Description = (comErr as DriveErrorObject).GetRelevantDescription());
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }

                        try
                        {
                            SaveParametersToFile(model.StorePath, data, toPrint);
                        }
                        catch (Exception ex)
                        {
                            updownModel.ChangeDescriptionWithoutEvent(ex.Message);
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }
                    } break;
                case OPERATION_TYPE.UPLOAD_PROGRAM:
                    {

                        try
                        {
                            SaveUserProgramToFile(model.StorePath, data);
                        }
                        catch (Exception ex)
                        {
                            updownModel.ChangeDescriptionWithoutEvent(ex.Message);
                            updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }

                    } break;
            }


            // Reached only when no branch above returned early.
            updownModel.ChangeDescriptionWithoutEvent(LibraryErrorDescriptions.Succeed);
            updownModel.OperationStatus = OPERATION_STATUS.FINISHED;
        }

        /// <summary>
        /// Percent is captured on entry so this region's share is added on top of progress already
        /// made. A 256-byte region is read as pieces of 120, 120 and 16 bytes. After the first
        /// piece with a weight of 10, Percent becomes 0 + 120/256*10 = 4. A size of 0 skips the
        /// loop and returns an empty array.
        /// </summary>
        protected virtual byte[] UploadDataFromAddress(uint address, uint size, int percentageOfTheProcess)
        {
            int percentTilNow = updownModel.Percent;

            uint HeaderSize = 2;
            byte[] data = new byte[size];
            uint ByteCount = 0;
            ushort tmpSize = 0;
            byte[] tmp = null;
            while (ByteCount < size)
            {
                tmp = null;
                // The last piece takes only the remaining bytes, so no piece ever exceeds
                // PortionSize.
                if (size - ByteCount < PortionSize)
                { tmpSize = (ushort)(size - ByteCount); }
                else
                { tmpSize = PortionSize; }
                // Building cmd

                string cmd = UploadDownloadHelper.CreateGoldUploadCmd(address + ByteCount, tmpSize);

                // Cancellation is checked before each piece; a cancelled read returns null and
                // leaves whatever pieces already arrived unused.
                if (updownModel.cancelProcess)
                {
                    updownModel.OperationStatus = OPERATION_STATUS.CANCELED;
                    return null;
                }
                tmp = UploadPortion(cmd);

                if (tmp == null)
                { return null; }

                // Each reply starts with a 2-byte header, which is skipped. For an odd piece size,
                // the trailing byte the swap left in place is also dropped.
                int i = 0;
                int dataLen = 0;
                if (tmpSize % 2 != 0)
                { dataLen = (tmp.Length - (int)HeaderSize - 1); }
                else
                { dataLen = (tmp.Length - (int)HeaderSize); }
                for (i = 0; i < dataLen; i++)
                {
                    data[ByteCount + i] = tmp[i + HeaderSize];
                }
                ByteCount += tmpSize;

                // A weight of 0 marks an internal read that does not move the progress bar.
                if (percentageOfTheProcess != 0)
                {
                    updownModel.Percent = percentTilNow + (int)((ByteCount / (double)size) * percentageOfTheProcess);
                    updownModel.OperationStatus = OPERATION_STATUS.PROGRESSED;
                }

            }
            return data;
        }

        /// <summary>
        /// The command is sent with a 4000 ms timeout. A send error is reported as a communication
        /// failure, and any other error uses the drive's own description. A good reply is decoded
        /// from hex text and then swapped pairwise.
        /// </summary>
        protected virtual byte[] UploadPortion(string cmd)
        {
            byte[] res = null;
            string resStr = "";
            IDriveErrorObject driverErr;

            if (!updownModel.Communication.SendCommandAnalizeError(cmd, out resStr, out driverErr, 4000))
            {
                if (driverErr.LibraryErrorCode == (int)LibraryErrorCodes.COMM_SEND_ERROR)
                {
                    updownModel.ChangeDescriptionWithoutEvent("Communication Failure");
                    updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                }
                else
                {
                    updownModel.ChangeDescriptionWithoutEvent((driverErr as DriveErrorObject).GetRelevantDescription());
                    updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                }
                return null;
            }
            
            res = UploadDownloadHelper.ConvertFromHexBinFormatToByteArray(resStr);
            SwapBytesEndians(ref res);
            return res;
        }

        /// <summary>
        /// Swaps each adjacent byte pair in place. An odd trailing byte stays where it is, so
        /// {1,2,3} becomes {2,1,3}.
        /// </summary>
        internal static void SwapBytesEndians(ref byte[] bytes)
        {
            byte tmp;
            int num = bytes.Length;
            if (num % 2 != 0)
            { num--; }
            for (int i = 0; i < num; i+=2)
            {
                tmp = bytes[i];
                bytes[i] = bytes[i + 1];
                bytes[i + 1] = tmp;
            }
        }

        /// <summary>
        /// A read failure, an all-zero word or an all-ones word all count as no debug program.
        /// </summary>
        private bool IsProgramInDebugMode(uint startAddress)
        {
            byte[] data = UploadDataFromAddress(startAddress + 16, 4, 0);

            if (data == null)
            {
                return false;
            }
            UInt32 token = BitConverter.ToUInt32(data, 0);
            if (token == 0 || token == uint.MaxValue)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The parameter file is always written. The FoE XML is written only when CreateFoEXml is
        /// set, and it carries the value from GetCRC in hex.
        /// </summary>
        private void SaveParametersToFile(string path, byte[] data, string version)
        {
            ParametersBinWriter pbw = new ParametersBinWriter(path, data, version, updownModel.Communication.ProductInfo.HardwareType);
            pbw.WriteParametersFile();

            UploadBinSettings settings = updownModel.Settings as UploadBinSettings;
            if (settings.CreateFoEXml)
            {
                pbw.WriteFoEParametersFile(updownModel.Communication.PersonalityModel, string.Format("{0:X}", GetCRC()));
            }
        }

        /// <summary>
        /// Returns 0 for SimplIQ hardware, for a failed OV[52] command or for a reply that is not a
        /// decimal integer. A reply of 4660 would appear in the XML as "1234".
        /// </summary>
        private int GetCRC()
        {
            if (updownModel.Communication.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
            {
                return 0;
            }
            IDriveErrorObject err;
            string tmp;
            if (!updownModel.Communication.SendCommandAnalizeError("OV[52]", out tmp, out err, 1000))
            {
                return 0;
            }
            int res;
            if (int.TryParse(tmp, out res))
            {
                return res;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// The writer is told whether the hardware is SimplIQ.
        /// </summary>
        private void SaveUserProgramToFile(string path, byte[] data)
        {
            ProgramWriter pw = new ProgramWriter(path, data);
            pw.WriteProgram(updownModel.Communication.ProductInfo.HardwareType == DriveHardwareType.SimplIQ);
        }

        private void SavePersonalityToFile(string path, byte[] data, byte[] bin5Data, NG_TOC toc, string version)
        {
            PersonalityWriter pw = new PersonalityWriter(path, data, bin5Data);
            pw.WritePersonality(version, toc);
        }

    }
}
