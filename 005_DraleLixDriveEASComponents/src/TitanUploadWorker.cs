/*
 * Reads a Titan drive's memory over the communication link in chunks, checks each chunk's
 * checksum, and reports progress and status through the shared UploadDownloadModel. DoWork first
 * reads the 512-byte table of contents at address 0 and marshals it into a Titan_TOC. It then
 * reads the region that the operation type selects. For a personality upload it also reads bin 5,
 * queries "VR" and "VP", and passes everything to PersonalityWriter. The updownModel field is set
 * at the top of DoWork, and the helpers read it, so they must only run after DoWork has set it.
 */
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace DraleLix.Drive.EASComponents
{
    internal class TitanUploadWorker : Worker
    {
        #region Private Members
        private readonly uint TOC1_start = 0;
        /// <summary>
        /// Start is 0, so this value serves both as the table's end address and as its byte count
        /// in the first read.
        /// </summary>
        private readonly uint TOC1_finish = 512;
        /// <summary>
        /// This is the largest payload asked for per read command, so a 600-byte region is read as
        /// 252, 252 and 96 bytes.
        /// </summary>
        private readonly ushort PortionSize = 252;//252
        private UploadsAndDownloads.UploadDownloadModel updownModel;
        #endregion

        protected override void DoWork(IUploadDownloadModel model)
        {
            updownModel = model as UploadsAndDownloads.UploadDownloadModel;
            updownModel.Percent = 0;
            updownModel.Description = "Uploading";
            updownModel.OperationStatus = OPERATION_STATUS.STARTED;
            byte[] data = null;
            data = UploadDataFromAddress(TOC1_start, TOC1_finish, 10); //This is 10%
            if (data == null)
                return;

            // The array is pinned so it has a fixed address while PtrToStructure copies it into
            // the struct. The handle is freed right after because toc holds its own copy.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            Titan_TOC toc = (Titan_TOC)Marshal.PtrToStructure(handle.AddrOfPinnedObject(),
                typeof(Titan_TOC));
            handle.Free();
            uint start = 0;
            uint size = 0;
            switch (model.OperationType)
            {
                case OPERATION_TYPE.UPLOAD_PERSONALITY:
                    start = TOC1_finish;
                    // The personality region runs from the end of the table up to the first
                    // binary. For example, a startBinar1 of 4096 gives a 3584-byte read from
                    // address 512.
                    size = toc.startBinar1 - TOC1_finish;
                    break;
                case OPERATION_TYPE.UPLOAD_BIN_PARAMS:
                    break;
                case OPERATION_TYPE.UPLOAD_TXT_PARAMS:
                    break;
                default:
                    break;
            }

            // For types other than personality, start and size stay 0. The loop then never runs,
            // an empty array comes back without any command being sent, and the default branch
            // marks the operation finished.
            data = UploadDataFromAddress(start, size, 86); // This is 86%, the last 4% are bin 5
            if (data == null)
                return;

            switch (model.OperationType)
            {
                case OPERATION_TYPE.UPLOAD_PERSONALITY:
                    byte[] bin5Data = null;
                    // The last share of 4 brings Percent to 100.
                    bin5Data = UploadDataFromAddress(TOC1_start + toc.startBinar5, toc.lenBinar5, 4);
                    if (bin5Data == null)
                        return;
                    string version;
                    IDriveErrorObject errorObject;
                    // A failed "VR" aborts the operation, but a failed "VP" only drops the " Pal:"
                    // suffix from the version.
                    if (!model.Communication.SendCommandAnalizeError("VR", out version, out errorObject, 500))
                    {
                        updownModel.ChangeDescriptionWithoutEvent(updownModel.Description = 
                            (errorObject as DriveErrorObject).GetRelevantDescription());
                        updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                        return;
                    }
                    string subVersion;
                    if (model.Communication.SendCommandAnalizeError("VP", out subVersion, out errorObject, 500))
                    {
                        version += " Pal: " + subVersion;
                    }
                    try
                    {
                        SavePersonalityToFile(model.StorePath, data, bin5Data, toc, version);
                    }
                    catch (Exception e)
                    {
                        updownModel.ChangeDescriptionWithoutEvent(e.Message);
                        updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                        // Leaving the switch here keeps the FAILED status and skips the success
                        // lines below.
                        break;
                    }
                    updownModel.ChangeDescriptionWithoutEvent(DraleLix.Drive.EASComponents.Properties.LibraryErrorDescriptions.Succeed);
                    updownModel.OperationStatus = OPERATION_STATUS.FINISHED;
                    break;
                default:
                    updownModel.ChangeDescriptionWithoutEvent(DraleLix.Drive.EASComponents.Properties.LibraryErrorDescriptions.Succeed);
                    updownModel.OperationStatus = OPERATION_STATUS.FINISHED;
                    break;
            }
        }

        #region Helper Funcs

        protected virtual byte[] UploadDataFromAddress(uint address, uint size, int percentageOfTheProcess)
        {
            // The share of this call is added on top of the progress already reached, so
            // successive calls stack to 10, 96 and then 100.
            int startProgress = updownModel.Percent;
            byte[] data = new byte[size];
            uint offset = 0;
            ushort sizeToSend = 0;
            byte[] tempData = null;
            while (offset < size)
            {
                tempData = null;
                if (size - offset < PortionSize)
                {
                    sizeToSend = (ushort)(size - offset);
                }
                else
                {
                    sizeToSend = PortionSize;
                }
                var cmd = UploadDownloadHelper.CreateTitanUploadCmd(TitanUploadTypes.TOCAndPersonality, address + offset,
                    sizeToSend, true);
                // Cancellation is checked before each portion. The null return makes DoWork stop
                // without changing the CANCELED status.
                if (updownModel.cancelProcess)
                {
                    updownModel.OperationStatus = OPERATION_STATUS.CANCELED;
                    return null;
                }
                tempData = UploadPortion(cmd, sizeToSend);
                if (tempData == null)
                    return null;
                int i = 0;
                int count = tempData.Length;
                for (i = 0; i < count; ++i)
                {
                    data[offset + i] = tempData[i];
                }
                offset += sizeToSend;
                // For example, with startProgress 10, size 3584 and share 86, the first 252 bytes
                // give 10 + 0.0703125 × 86 = 16.05, which the int cast truncates to 16.
                updownModel.Percent = (int)(startProgress + ((double)offset / (double)size * percentageOfTheProcess));
                updownModel.OperationStatus = OPERATION_STATUS.PROGRESSED;
            }
            return data;
        }

        protected virtual byte[] UploadPortion(string cmd,  uint sizeToRead)
        {
            byte[] data;
            // The response header is the command length plus 3 bytes, and its last two bytes hold
            // the checksum. With a 10-character command, rspSize is 13, the checksum sits at bytes
            // 11–12, the payload starts at byte 13, and 13 + 252 + 1 = 266 bytes are requested.
            uint rspSize = (uint)cmd.Length + 3; 
            if (!updownModel.Communication.ReadBinary(cmd, rspSize + sizeToRead + 1,
                8000, out data))
            {
                updownModel.ChangeDescriptionWithoutEvent("Communication Failure");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return null;
            }

            // BitConverter reads these two bytes in the host's byte order.
            ushort checkSum = BitConverter.ToUInt16(data.Skip((int)rspSize - 2).Take(2).ToArray<byte>(), 0);
            byte[] rspData = data.Skip((int)rspSize).Take((int)sizeToRead).ToArray();
            ushort calcCheckSum = DataConverter.CalcCheckSum(rspData, false);
            if (checkSum != calcCheckSum)
            {
                updownModel.ChangeDescriptionWithoutEvent("Communication Failure, Invalid checksum");
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return null;
            }
            return rspData;
        }

        /// <summary>
        /// Reverses each 4-byte group in place, so 01 02 03 04 becomes 04 03 02 01. The length must
        /// be a multiple of four, or the last partial group throws IndexOutOfRangeException.
        /// </summary>
        protected void SwapBytesEndians(ref byte[] bytes)
        {
            byte[] temp = new byte[2];
            int count = bytes.Length;
            for (int i = 0; i < count; i += 4)
            {
                temp[0] = bytes[i];
                temp[1] = bytes[i + 1];
                bytes[i] = bytes[i + 3];
                bytes[i + 1] = bytes[i + 2];
                bytes[i + 2] = temp[1];
                bytes[i + 3] = temp[0];
            }
        }

        /// <summary>
        /// Any exception from the writer propagates to DoWork's catch, which records the message
        /// and marks the operation failed.
        /// </summary>
        void SavePersonalityToFile(string path, byte[] data, byte[] bin5Data,
            Titan_TOC toc, string version)
        {
            PersonalityWriter pw = new PersonalityWriter(path, data, bin5Data);
            pw.WritePersonality(version, toc);
        }
        #endregion
    }
}
