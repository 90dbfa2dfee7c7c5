/*
 * Adapts the CAN drive base to a drive whose segmented SDO record uploads carry their header in
 * the first segment, and adds firmware download over segmented SDO. SDORxRecord replaces the base
 * version: it reads the header fields from the first response segment, gathers the following
 * segments into a buffer and hands it to the shared DataConverting routine, which builds a hex
 * string. DlSimplIQSRecordsDSP joins one DSP's record strings into a byte array, resolves the
 * target object by command name in the shared object dictionary and passes the array to
 * SDODownloadSegsRecords. That method starts the download with the total length, sends seven-byte
 * segments with alternating toggle bits, reports progress through the given model and finally
 * sends an NMT start to the node.
 */
using System;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Utils;
using System.Threading;

namespace DraleLix.Drive.EASComponents.DriveCAN {
    /// <summary>
    /// Only the record upload step is overridden; the base SendCommandEchoOFF reaches it through
    /// UploadRecordBySDOseg, under lock_sdo, once a segmented upload has been confirmed.
    /// </summary>
    internal class CANDriveSimpleIQ : CANDriveBase {

        public CANDriveSimpleIQ(UInt16 nodeID, CANBus canBus, string axisName)
            : base(nodeID, canBus, axisName) {

        }


        /// <summary>
        /// Reads the header from the first segment through the Get helpers instead of from ten
        /// buffered bytes, so buffData holds only samples. Returns false on a missing response, an
        /// abort, a negative length or more bytes than the header announced; resp is appended to,
        /// not replaced.
        /// </summary>
        protected override bool SDORxRecord(ushort timeout, ref string resp, int format) {

            byte dataSize = CANFrame.MAX_DATA_LENGTH;
            byte[] data = new byte[dataSize];

            CANFrame rxedFrame = new CANFrame();
            rxedFrame.InitializeFrame(CANFunctionCode.SDO_rx, CANnodeID, data, dataSize);
            SetCommandSpecifier((byte)ClientCommandSpecifier.SegDomainUpload, ref rxedFrame); //client command specifier

            CANFrame respondFrame;

            //called only on first iteration. for storing drive properties
            bool first = true;
            byte[] buffData = null;
            BH_HEAD bh;
            bh = new BH_HEAD();
            Int32 ifactor = 0;//integer record factor
            // While receiving, dataExp serves as the write cursor into buffData.
            var dataExp = 0;//data exponent - if the command is string

            while (true) {
                SDOTrRx(rxedFrame, out respondFrame, timeout);
                //not timeout failed however
                if (respondFrame == null) {
                    return false;
                }
                //if Abort frame is received or not informed with segment

                if ((SDOAbort(respondFrame))) {
                    return false;
                }

                int validBytes = 7 - GetSegValidCount(respondFrame);


                // The first segment is used only for header fields; none of its bytes are copied
                // into buffData.
                if (first) {
                    first = false;
                    bh.timeMultiplier = GetTimeMultiPlier(respondFrame);
                    bh.varType = GetVarType(respondFrame);
                    bh.fFactor = GetDoubleRecordFactor(respondFrame);

                    ifactor = GetIntRecordFactor(respondFrame);
                    bh.dataLength = GetRecordLength(respondFrame);

                    var bcode = GetDataRepresent(respondFrame);
                    // Code 0 means 2-byte samples and any other code means 4-byte samples.
                    // DataConverting byte-swaps each sample of that size and writes represent*2
                    // into the header. For example, length 5 with code 0 gives a 10-byte buffer.
                    switch (bcode)
                    {
                        case 0:
                            bh.represent = 2;
                            break;

                        default:
                            bh.represent = 4;
                            break;
                    }

                    if (bh.dataLength < 0) {
                        return false;
                    }
                    buffData = new byte[(bh.dataLength * bh.represent)];

                } else {
                    if (buffData == null) {
                        return false;
                    }
                    // Keeps writes within the announced size. With a 10-byte buffer, two full
                    // segments (7 + 7 = 14) fail on the second one.
                    if (validBytes < 0 || dataExp + validBytes > buffData.Length) {
                        return false;
                    }
                    for (int i = 0; i < validBytes; i++) {
                        buffData[dataExp + i] = respondFrame.FrameData[i + 1];
                    }
                    dataExp += validBytes;
                }
                //if the entire data was downloaded or greater than 2^24-16 bytes of data was transfered
                if (IsUploadCompleted(respondFrame))
                    break;

                // The next request carries the inverse of the toggle bit just received.
                SetToggle(ref rxedFrame, !GetToggle(respondFrame)); //flips the toggle bit, according to the CANOpen protocol
            }

            //for good for now. convert the data stream into feasible type
            dataExp = 0;
            // dataExp is reset so that DataConverting reads samples from index 0, since no header
            // bytes precede them in this buffer.
            DataConverting(ref resp, bh, ifactor, dataExp, buffData);
            return true;
        }
        /// <summary>
        /// The stages are: initiate with the 4-byte total length, pause, send segments, pause, then
        /// NMT start. A failure in any stage sets FAILED with a description and returns Load_Fail.
        /// The two sleeps block the calling thread for at least 11 seconds.
        /// </summary>
        public SimpliqDownloadFirmwareAck SDODownloadSegsRecords(UploadDownloadModel updownModel, UInt16 index, byte subindex, byte[] data, UInt16 timeout) {
            SimpliqDownloadFirmwareAck res = SimpliqDownloadFirmwareAck.Load_Fail;
            updownModel.Percent = 0;
            updownModel.Description = "Starting Downloading of sRecords ";
            updownModel.OperationStatus = OPERATION_STATUS.STARTED;
            // The percent is updated every data.Length/100 bytes (for 5000 bytes every 50 bytes;
            // under 100 bytes every segment) to the share of bytes sent so far.
            int thresh = (int)(data.Length / 100.0);
            int curThresh = 0;
            var sizeBytes = BitConverter.GetBytes(data.Length);
            if (!SDOIntDownload(index, subindex, data.Length, sizeBytes, timeout)) {
                updownModel.Percent = 0;
                updownModel.Description = "Int Download failed";
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return res;
            }


            // Percent stays at -1 during the 7-second pause after initiation and is set back to 0
            // when segments begin.
            updownModel.Percent = -1;
            Thread.Sleep(7000);            
            byte bSegTransfer = CANFrame.MAX_DATA_LENGTH;
            var request = new CANFrame();
            var buff = new byte[bSegTransfer];
            request.InitializeFrame(CANFunctionCode.SDO_rx, CANnodeID, buff, bSegTransfer);

            CANFrame rxedframe;
            int trSize = 0;
            var sendLength = 7;//send at least 7 bytes

            updownModel.Percent = 0;
            while (trSize < data.Length) {
                // The segment that reaches the end carries the completion flag. For 17 bytes, two
                // segments of 7 are sent; at trSize 14 the last segment carries 3 bytes, is
                // flagged complete and marks 4 bytes unused.
                if (trSize + sendLength >= data.Length) {
                    SetCompleted(ref request, true);
                }
                //if final bytes or segment lengths is less than 7 - send less
                if (data.Length - trSize < 7) {
                    sendLength = data.Length - trSize;
                    //then set the bits in first byte to represent valid bytes in segment
                    SetSegmentedValid((byte)(7 - sendLength), ref request);
                }
                var arrToSend = new byte[sendLength];
                for (int i = 0; i < arrToSend.Length; i++) {
                    arrToSend[i] = data[trSize + i];
                }
                SetSegmentedData(arrToSend, ref request);
                SDOTrRx(request, out rxedframe, timeout);

                // A missing response or an abort stops the transfer midway, and the drive is not
                // restarted.
                if (rxedframe == null) {
                    updownModel.Description = "Send Data Error";
                    updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                    return res;
                }

                if (SDOAbort(rxedframe)) {
                    updownModel.Description = "Send Data Abort";
                    updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                    return res;
                }

                request.ClearData();
                //rewersing toggle
                SetToggle(ref request, !GetToggle(rxedframe));
                trSize += sendLength;
                curThresh += sendLength;
                if (curThresh >= thresh) {
                    // Progress is computed in long so that trSize*100 cannot overflow int for
                    // large images.
                    updownModel.Percent = (int)((long)trSize * 100 / data.Length);
                    updownModel.OperationStatus = OPERATION_STATUS.PROGRESSED;
                    curThresh = 0;
                }
            }

            // After the last segment the drive is given 4 seconds, with Percent at -1, before the
            // NMT start. The NMT result is not checked.
            updownModel.Percent = -1;            
            Thread.Sleep(4000);            
            SendNMT((byte)CANnodeID, NMTCommandSpecifier.StartRemoteNode);
            Thread.Sleep(20);
            updownModel.Percent = 100;
            updownModel.Description = "Download sRecords completed successfully";
            updownModel.OperationStatus = OPERATION_STATUS.PROGRESSED;
            return SimpliqDownloadFirmwareAck.Load_Finish;
        }

        /// <summary>
        /// Downloads firmware records to drive by data
        /// </summary>
        /// <param name="dspNumber">1 for dsp1, 2 for dsp2</param>
        /// <param name="updownModel">progress model to update</param>
        /// <param name="fileReader">reader holding the records to load</param>
        /// <param name="timeout">The timeout.</param>
        public SimpliqDownloadFirmwareAck DlSimplIQSRecordsDSP(int dspNumber, UploadDownloadModel updownModel, SimpliqFirmwareReader fileReader, UInt16 timeout)
        {
            String command;
            Byte[] data;
            int streamLength;
            // dspNumber 1 selects command DF and the DSP1 records; any other value selects DS and
            // DSP2.
            if (dspNumber == 1) {
                command = "DF";
                data = new Byte[fileReader.DSP1_length];
                streamLength = fileReader.DSP1.Count;
            } else {
                command = "DS";
                data = new Byte[fileReader.DSP2_length];
                streamLength = fileReader.DSP2.Count;
            }
            // The command name only resolves the object's index and subindex. An unknown name
            // fails before anything is sent.
            var dObj = CANDriveBase.oDict.GetObjectByCommand(command);
            if (dObj == null) {
                updownModel.Description = "Command Parsing Error";
                updownModel.OperationStatus = OPERATION_STATUS.FAILED;
                return SimpliqDownloadFirmwareAck.Load_Fail;
            }

            int exp = 0;
            // Record strings are appended in order, one byte per char, keeping the low 8 bits of
            // each char. exp is the running write position in data, whose size comes from the
            // reader's DSP length.
            for (int j = 0; j < streamLength; j++) {
                int curSize;
                String current;
                if (dspNumber == 1) {
                    current = fileReader.DSP1[j] as String;
                    curSize = current.Length;
                } else {
                    current = fileReader.DSP2[j] as String;
                    curSize = current.Length;
                }
                int i;
                for (i = 0; i < curSize; i++) {
                    data[exp + i] = (byte)current[i];
                }
                exp += i;
            }
            return SDODownloadSegsRecords(updownModel, dObj.Index, dObj.SubIndex, data, timeout);
        }
    }
}
