using System;
using System.Globalization;
using System.Runtime.InteropServices;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Uploads the personality, the binary parameters or the user program of a SimplIQ drive and
    /// saves them to StorePath, reporting progress and result through the model.
    /// The drive's memory is read the way SimpliqDownloadWorker writes it: LP[1] = address,
    /// LP[2] = byte count, then LS answers the bytes as hex text (memory order), ESC and the
    /// 16-bit checksum of the bytes (DataConverter.CalcCheckSum with isSimplIQ true) as four hex
    /// digits. Numbers in memory are 16-bit words high byte first, 32-bit values low word first.
    /// </summary>
    internal class SimpliqUploadWorker : Worker
    {
        #region Private Members

        protected UploadDownloadModel updownModel;

        /// <summary>
        /// The personality's table of contents lies at address 0; its starts are absolute
        /// </summary>
        private readonly uint TOC_start = 0;

        /// <summary>
        /// Address 84 holds the address of the parameters partition (as in the bin download)
        /// </summary>
        private readonly uint ParamsPointerAddress = 84;

        private readonly uint PortionSize = 100;

        /// <summary>
        /// The user program header: text backup offset at byte 12 and length at byte 16
        /// </summary>
        private readonly uint ProgramHeaderSize = 20;

        private readonly ushort ParamsSignature = 0xAA55;

        private const int Timeout = 2500;

        #endregion

        protected override void DoWork(IUploadDownloadModel model)
        {
            updownModel = model as UploadDownloadModel;
            updownModel.Percent = 0;
            updownModel.ChangeDescriptionWithoutEvent("Uploading");
            updownModel.OperationStatus = OPERATION_STATUS.STARTED;

            switch (model.OperationType)
            {
                case OPERATION_TYPE.UPLOAD_PERSONALITY:
                    UploadPersonality();
                    break;
                case OPERATION_TYPE.UPLOAD_BIN_PARAMS:
                    UploadBinParameters();
                    break;
                case OPERATION_TYPE.UPLOAD_PROGRAM:
                    UploadProgram();
                    break;
                default:
                    updownModel.ChangeDescriptionWithoutEvent("Operation not supported: " + model.OperationType);
                    updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                    break;
            }
        }

        #region Operations

        /// <summary>
        /// Reads the TOC, then the texts 1 to 10 from the start of text 1 to the end of the last
        /// one, then bin 5 (the plain/zipped bits; missing means all plain), and writes the
        /// personality file.
        /// </summary>
        private void UploadPersonality()
        {
            SIQ_TOC toc;
            if (!ReadToc(out toc))
            {
                return;
            }

            NG_TOC textToc = new NG_TOC();
            uint textStart = toc.StartText1;
            uint textEnd = textStart;
            var sections = toc.PersonalityParamsAndLenghts();
            for (int i = 0; i < 10; i++)
            {
                uint start = sections[i].Key;
                uint length = sections[i].Value;
                if (length == 0 || length == 0xFFFF)
                {
                    continue;
                }
                textEnd = Math.Max(textEnd, start + length);
            }
            // The texts are handed to the writer as a Gold TOC: the same starts and lengths,
            // relative to text 1; texts 11 to 15 do not exist here.
            textToc.startOFtext1 = toc.StartText1; textToc.lenOFtext1 = toc.LengthText1;
            textToc.startOFtext2 = toc.StartText2; textToc.lenOFtext2 = toc.LengthText2;
            textToc.startOFtext3 = toc.StartText3; textToc.lenOFtext3 = toc.LengthText3;
            textToc.startOFtext4 = toc.StartText4; textToc.lenOFtext4 = toc.LengthText4;
            textToc.startOFtext5 = toc.StartText5; textToc.lenOFtext5 = toc.LengthText5;
            textToc.startOFtext6 = toc.StartText6; textToc.lenOFtext6 = toc.LengthText6;
            textToc.startOFtext7 = toc.StartText7; textToc.lenOFtext7 = toc.LengthText7;
            textToc.startOFtext8 = toc.StartText8; textToc.lenOFtext8 = toc.LengthText8;
            textToc.startOFtext9 = toc.StartText9; textToc.lenOFtext9 = toc.LengthText9;
            textToc.startOFtext10 = toc.StartText10; textToc.lenOFtext10 = toc.LengthText10;

            byte[] data = UploadDataFromAddress(textStart, textEnd - textStart, 85);
            if (data == null)
            {
                return;
            }

            byte[] bin5Data;
            if (toc.LengthBinary5 != 0 && toc.LengthBinary5 != 0xFFFF)
            {
                bin5Data = UploadDataFromAddress(toc.StartBinary5, toc.LengthBinary5, 5);
                if (bin5Data == null)
                {
                    return;
                }
            }
            else
            {
                bin5Data = new byte[] { 0xff, 0xff };
            }

            string version;
            if (!GetVersion(out version))
            {
                return;
            }

            try
            {
                PersonalityWriter pw = new PersonalityWriter(updownModel.StorePath, data, bin5Data);
                pw.WritePersonality(version, textToc);
            }
            catch (Exception ex)
            {
                updownModel.ChangeDescriptionWithoutEvent(ex.Message);
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            Finish();
        }

        /// <summary>
        /// Reads the parameters partition address, its 6-byte header (word count, signature
        /// 0xAA55, checksum, as SimpliqDownloadWorker writes it) and the parameters, and writes
        /// the parameters file.
        /// </summary>
        private void UploadBinParameters()
        {
            UploadBinSettings settings = updownModel.Settings as UploadBinSettings;

            byte[] pointer = UploadDataFromAddress(ParamsPointerAddress, 4, 0);
            if (pointer == null)
            {
                return;
            }
            uint address = ToUInt32(pointer, 0);

            byte[] header = UploadDataFromAddress(address, 6, 5);
            if (header == null)
            {
                return;
            }
            ushort words = ToUInt16(header, 0);
            ushort signature = ToUInt16(header, 2);
            if (signature != ParamsSignature)
            {
                updownModel.ChangeDescriptionWithoutEvent("No parameters are stored in the drive");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            byte[] data = UploadDataFromAddress(address + 6, (uint)words * 2, 90);
            if (data == null)
            {
                return;
            }

            string version;
            if (!GetVersion(out version))
            {
                return;
            }

            try
            {
                ParametersBinWriter pbw = new ParametersBinWriter(updownModel.StorePath, data, version, DriveHardwareType.SimplIQ);
                pbw.WriteParametersFile();
                if (settings.CreateFoEXml)
                {
                    // SimplIQ drives have no OV[52] checksum, so 0 is written as for Gold.
                    pbw.WriteFoEParametersFile(updownModel.Communication.PersonalityModel, string.Format("{0:X}", 0));
                }
            }
            catch (Exception ex)
            {
                updownModel.ChangeDescriptionWithoutEvent(ex.Message);
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            Finish();
        }

        /// <summary>
        /// Reads the program header at the start of the user program partition, then the image
        /// up to the end of its text backup, and writes the program text.
        /// </summary>
        private void UploadProgram()
        {
            SIQ_TOC toc;
            if (!ReadToc(out toc))
            {
                return;
            }
            uint address = toc.StartUserProgramPartition;

            byte[] header = UploadDataFromAddress(address, ProgramHeaderSize, 0);
            if (header == null)
            {
                return;
            }
            uint textOffset = ToUInt32(header, 12);
            uint textLength = ToUInt32(header, 16);
            if (textLength == 0 || textLength == 0xFFFFFFFF || textOffset == 0xFFFFFFFF)
            {
                updownModel.ChangeDescriptionWithoutEvent("Program is in Release mode or not exist");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            byte[] data = UploadDataFromAddress(address, textOffset + textLength, 90);
            if (data == null)
            {
                return;
            }

            try
            {
                ProgramWriter pw = new ProgramWriter(updownModel.StorePath, data);
                pw.WriteProgram(true);
            }
            catch (Exception ex)
            {
                updownModel.ChangeDescriptionWithoutEvent(ex.Message);
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }
            Finish();
        }

        #endregion

        #region Helper Funcs

        private void Finish()
        {
            updownModel.Percent = 100;
            updownModel.ChangeDescriptionWithoutEvent(LibraryErrorDescriptions.Succeed);
            updownModel.OperationStatus = OPERATION_STATUS.FINISHED;
        }

        /// <summary>
        /// Reads the TOC and converts its 16-bit words to host order before marshalling
        /// </summary>
        private bool ReadToc(out SIQ_TOC toc)
        {
            toc = new SIQ_TOC();
            int size = Marshal.SizeOf(typeof(SIQ_TOC));
            byte[] data = UploadDataFromAddress(TOC_start, (uint)size, 5);
            if (data == null)
            {
                return false;
            }
            GoldUploadWorker.SwapBytesEndians(ref data);
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            toc = (SIQ_TOC)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(SIQ_TOC));
            handle.Free();
            return true;
        }

        private bool GetVersion(out string version)
        {
            IDriveErrorObject errorObject;
            if (!updownModel.Communication.SendCommandAnalizeError("VR", out version, out errorObject, 500))
            {
                updownModel.ChangeDescriptionWithoutEvent((errorObject as DriveErrorObject).GetRelevantDescription());
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads size bytes in portions of at most PortionSize bytes. Returns null on cancel or
        /// on a failed portion, with the status already set. The percentage share is added to the
        /// percent reached before the call.
        /// </summary>
        private byte[] UploadDataFromAddress(uint address, uint size, int percentageOfTheProcess)
        {
            int percentTilNow = updownModel.Percent;
            byte[] data = new byte[size];
            uint offset = 0;
            while (offset < size)
            {
                if (updownModel.cancelProcess)
                {
                    updownModel.OperationStatus = OPERATION_STATUS.CANCELED;
                    return null;
                }
                uint portion = Math.Min(PortionSize, size - offset);
                byte[] part = UploadPortion(address + offset, portion);
                if (part == null)
                {
                    return null;
                }
                Array.Copy(part, 0, data, offset, portion);
                offset += portion;
                if (percentageOfTheProcess != 0)
                {
                    updownModel.Percent = percentTilNow + (int)((offset / (double)size) * percentageOfTheProcess);
                }
            }
            return data;
        }

        /// <summary>
        /// Reads one portion: LP[1]=address, LP[2]=count, LS. The reply must hold exactly count
        /// bytes and a matching checksum after the ESC.
        /// </summary>
        private byte[] UploadPortion(uint address, uint count)
        {
            string response;
            IDriveErrorObject errorObject;
            if (!SendCommand("LP[1]=" + address.ToString(CultureInfo.InvariantCulture), out response, out errorObject) ||
                !SendCommand("LP[2]=" + count.ToString(CultureInfo.InvariantCulture), out response, out errorObject) ||
                !SendCommand("LS", out response, out errorObject))
            {
                if (errorObject.LibraryErrorCode != 0)
                {
                    updownModel.ChangeDescriptionWithoutEvent("Communication Failure");
                }
                else
                {
                    updownModel.ChangeDescriptionWithoutEvent((errorObject as DriveErrorObject).GetRelevantDescription());
                }
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return null;
            }

            char esc = '\u001B';
            int end = response.IndexOf(esc);
            byte[] data = null;
            ushort checksum = 0;
            try
            {
                if (end >= 0)
                {
                    data = DataConverter.ConvertFromHexBinFormatToByteArray(response.Substring(0, end));
                    checksum = ushort.Parse(response.Substring(end + 1).Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
                data = null;
            }
            if (data == null || data.Length != count)
            {
                updownModel.ChangeDescriptionWithoutEvent("Unexpected reply from the drive");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return null;
            }
            if (checksum != DataConverter.CalcCheckSum(data, true))
            {
                updownModel.ChangeDescriptionWithoutEvent("Communication Failure, Invalid checksum");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return null;
            }
            return data;
        }

        private bool SendCommand(string command, out string response, out IDriveErrorObject errorObject)
        {
            return updownModel.Communication.SendCommandAnalizeError(command, out response, out errorObject, Timeout);
        }

        /// <summary>
        /// A 16-bit value stored high byte first
        /// </summary>
        private static ushort ToUInt16(byte[] bytes, int index)
        {
            return (ushort)((bytes[index] << 8) | bytes[index + 1]);
        }

        /// <summary>
        /// A 32-bit value stored as two 16-bit words, low word first, each high byte first
        /// </summary>
        private static uint ToUInt32(byte[] bytes, int index)
        {
            return ((uint)ToUInt16(bytes, index + 2) << 16) | ToUInt16(bytes, index);
        }

        #endregion
    }
}
