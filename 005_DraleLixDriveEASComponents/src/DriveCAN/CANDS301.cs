using System;
using System.Text;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// CANopen (CiA 301) client side of one node: NMT, SDO expedited and segmented transfers,
    /// PDO request/reply and the drive's OS interpreter. Requests go out through CANbus and each
    /// reply is taken from the node's buffer on that bus.
    /// </summary>
    public class CANDS301
    {
        #region Constants

        /// <summary>
        /// Characters trimmed from the end of text read from the drive (padding of strings).
        /// </summary>
        protected static readonly char[] ws_symbols = { '\0', ' ', '\t', '\r', '\n' };

        /// <summary>
        /// The OS interpreter object, decided here: the CiA 301 "OS command" object 0x1023. The
        /// command text is SDO-downloaded to sub 1 (expedited up to 4 bytes, else segmented), then
        /// the reply text is SDO-uploaded from sub 3. The drive reports a failed command in the
        /// reply text itself, as the character with the error code's value followed by '?'.
        /// </summary>
        private const UInt16 OS_COMMAND_INDEX = 0x1023;

        /// <summary>
        /// Sub-index of the OS interpreter's command.
        /// </summary>
        private const byte OS_COMMAND_SUB = 1;

        /// <summary>
        /// Sub-index of the OS interpreter's reply.
        /// </summary>
        private const byte OS_REPLY_SUB = 3;

        // Server command specifiers (bits 5..7 of byte 0 of an SDO reply), which
        // ClientCommandSpecifier does not name; an abort has the client's code in both directions.
        private const byte SCS_UPLOAD_SEGMENT = 0;
        private const byte SCS_DOWNLOAD_SEGMENT = 1;
        private const byte SCS_INITIATE_UPLOAD = 2;
        private const byte SCS_INITIATE_DOWNLOAD = 3;

        #endregion

        /// <summary>
        /// Creates the client for a node on a bus.
        /// </summary>
        public CANDS301(UInt16 nodeID, CANBus canBus)
        {
            CANnodeID = nodeID;
            CANbus = canBus;
        }

        #region Properties

        /// <summary>
        /// The bus the node is on.
        /// </summary>
        public CANBus CANbus { get; private set; }

        /// <summary>
        /// The node ID of the drive.
        /// </summary>
        public UInt16 CANnodeID { get; set; }

        #endregion

        #region Frame exchange

        /// <summary>
        /// Sends a frame and waits up to timeout ms for the reply of the given function code. The
        /// node's event is cleared before sending, so only a reply to this request counts.
        /// Returns null when nothing was sent or no reply came.
        /// </summary>
        private CANFrame TransmitReceive(CANFrame request, CANFunctionCode replyCode, UInt16 timeout)
        {
            CANbus[request.NodeID].GetEvent(replyCode).Reset();

            if (!CANbus.VirtualTransmit(request)) return null;

            CANFrame reply = new CANFrame(replyCode, request.NodeID);
            if (!CANbus.VirtualReceive(ref reply, timeout)) return null;
            return reply;
        }

        #endregion

        #region NMT

        /// <summary>
        /// Sends an NMT command (COB-ID 0x000, data [cs, node]). No reply is expected.
        /// </summary>
        public bool SendNMT(byte nodeID, NMTCommandSpecifier cs)
        {
            CANFrame frame = new CANFrame(CANFunctionCode.NMT, nodeID, new byte[] { (byte)cs, nodeID });
            return CANbus.VirtualTransmit(frame);
        }

        #endregion

        #region SDO frame fields

        private static byte GetCommandSpecifier(CANFrame f)
        {
            return (byte)(f.FrameData[0] >> 5);
        }

        /// <summary>
        /// Sets the command specifier (bits 5..7 of byte 0).
        /// </summary>
        public void SetCommandSpecifier(byte ccs, ref CANFrame f)
        {
            f.FrameData[0] = (byte)((f.FrameData[0] & 0x1F) | ((ccs & 0x07) << 5));
        }

        /// <summary>
        /// True for an SDO abort frame.
        /// </summary>
        public bool SDOAbort(CANFrame f)
        {
            return f != null && GetCommandSpecifier(f) == (byte)ClientCommandSpecifier.AbortDomainTransfer;
        }

        /// <summary>
        /// True for an initiate-upload reply with the data in bytes 4..7 (e = 1).
        /// </summary>
        public bool IsExpeditedUpload(CANFrame f)
        {
            return GetCommandSpecifier(f) == SCS_INITIATE_UPLOAD && (f.FrameData[0] & 0x02) != 0;
        }

        /// <summary>
        /// True for an initiate-upload reply that starts a segmented transfer (e = 0); size is the
        /// indicated byte count, or 0 when none is indicated.
        /// </summary>
        public bool IsSegmentedUpload(CANFrame f, out int size)
        {
            size = 0;
            if (GetCommandSpecifier(f) != SCS_INITIATE_UPLOAD || (f.FrameData[0] & 0x02) != 0)
                return false;
            if ((f.FrameData[0] & 0x01) != 0)
                size = BitConverter.ToInt32(f.FrameData, 4);
            return true;
        }

        /// <summary>
        /// The c bit: this segment is the last one.
        /// </summary>
        public bool IsUploadCompleted(CANFrame f)
        {
            return (f.FrameData[0] & 0x01) != 0;
        }

        /// <summary>
        /// The n field of a segment: how many of bytes 1..7 carry no data.
        /// </summary>
        public int GetSegValidCount(CANFrame f)
        {
            return (f.FrameData[0] >> 1) & 0x07;
        }

        /// <summary>
        /// The t bit of a segment.
        /// </summary>
        public bool GetToggle(CANFrame f)
        {
            return (f.FrameData[0] & 0x10) != 0;
        }

        /// <summary>
        /// Sets the t bit of a segment.
        /// </summary>
        public void SetToggle(ref CANFrame f, bool toggle)
        {
            if (toggle)
                f.FrameData[0] |= 0x10;
            else
                f.FrameData[0] &= 0xEF;
        }

        /// <summary>
        /// Sets the c bit of a download segment.
        /// </summary>
        public void SetCompleted(ref CANFrame f, bool completed)
        {
            if (completed)
                f.FrameData[0] |= 0x01;
            else
                f.FrameData[0] &= 0xFE;
        }

        /// <summary>
        /// Sets the n field of a download segment (bytes that carry no data).
        /// </summary>
        public void SetSegmentedValid(byte unusedBytes, ref CANFrame f)
        {
            f.FrameData[0] = (byte)((f.FrameData[0] & 0xF1) | ((unusedBytes & 0x07) << 1));
        }

        /// <summary>
        /// Copies up to 7 bytes into bytes 1..7 of a segment.
        /// </summary>
        public void SetSegmentedData(byte[] data, ref CANFrame f)
        {
            int count = Math.Min(data.Length, 7);
            Array.Copy(data, 0, f.FrameData, 1, count);
        }

        private CANFrame CreateSDORequest(byte byte0, UInt16 index, byte subIndex)
        {
            byte[] data = new byte[CANFrame.MAX_DATA_LENGTH];
            data[0] = byte0;
            data[1] = (byte)(index & 0xFF);
            data[2] = (byte)(index >> 8);
            data[3] = subIndex;
            return new CANFrame(CANFunctionCode.SDO_rx, CANnodeID, data);
        }

        #endregion

        #region SDO transfers

        /// <summary>
        /// Sends one SDO request and waits for the drive's SDO reply; response is null on timeout.
        /// </summary>
        public bool SDOTrRx(CANFrame request, out CANFrame response, UInt16 timeout)
        {
            response = TransmitReceive(request, CANFunctionCode.SDO_tx, timeout);
            return response != null;
        }

        /// <summary>
        /// Initiates an upload of index/subIndex; true when any reply came (it may be an abort).
        /// </summary>
        public bool SDOIntUpload(UInt16 index, byte subIndex, out CANFrame response, UInt16 timeout)
        {
            CANFrame request = CreateSDORequest((byte)((byte)ClientCommandSpecifier.InitDomainUpload << 5), index, subIndex);
            return SDOTrRx(request, out response, timeout);
        }

        /// <summary>
        /// Initiates a segmented download of length bytes (sizeBytes: the size, little-endian);
        /// true when the drive accepted it.
        /// </summary>
        public bool SDOIntDownload(UInt16 index, byte subIndex, int length, byte[] sizeBytes, UInt16 timeout)
        {
            // ccs = 1, e = 0, s = 1: the size is in bytes 4..7
            CANFrame request = CreateSDORequest((byte)(((byte)ClientCommandSpecifier.InitDomainDownload << 5) | 0x01), index, subIndex);
            for (int i = 0; i < 4 && i < sizeBytes.Length; i++)
                request.FrameData[4 + i] = sizeBytes[i];

            CANFrame response;
            SDOTrRx(request, out response, timeout);
            return response != null && !SDOAbort(response) && GetCommandSpecifier(response) == SCS_INITIATE_DOWNLOAD;
        }

        /// <summary>
        /// Downloads length bytes of data to index/subIndex by a segmented transfer.
        /// </summary>
        public bool SDODownloadSeg(UInt16 index, byte subIndex, int length, byte[] data, UInt16 timeout)
        {
            if (!SDOIntDownload(index, subIndex, length, BitConverter.GetBytes(length), timeout))
                return false;

            bool toggle = false;
            int sent = 0;
            do
            {
                int count = Math.Min(7, length - sent);
                CANFrame segment = new CANFrame(CANFunctionCode.SDO_rx, CANnodeID);
                SetCommandSpecifier((byte)ClientCommandSpecifier.SegDomainDownload, ref segment);
                SetToggle(ref segment, toggle);
                SetSegmentedValid((byte)(7 - count), ref segment);
                SetCompleted(ref segment, sent + count >= length);
                byte[] part = new byte[count];
                Array.Copy(data, sent, part, 0, count);
                SetSegmentedData(part, ref segment);

                CANFrame response;
                SDOTrRx(segment, out response, timeout);
                if (response == null || SDOAbort(response))
                    return false;
                if (GetCommandSpecifier(response) != SCS_DOWNLOAD_SEGMENT || GetToggle(response) != toggle)
                    return false;

                sent += count;
                toggle = !toggle;
            } while (sent < length);

            return true;
        }

        /// <summary>
        /// Writes a text to index/subIndex, one byte per character: expedited when it fits in 4
        /// bytes, else segmented.
        /// </summary>
        public bool SDODownloadString(UInt16 index, byte subIndex, string value, UInt16 timeout)
        {
            byte[] data = StringToBytes(value);
            if (data.Length > 4)
                return SDODownloadSeg(index, subIndex, data.Length, data, timeout);

            // ccs = 1, n = 4 - length, e = 1, s = 1
            byte byte0 = (byte)(((byte)ClientCommandSpecifier.InitDomainDownload << 5) | ((4 - data.Length) << 2) | 0x03);
            CANFrame request = CreateSDORequest(byte0, index, subIndex);
            Array.Copy(data, 0, request.FrameData, 4, data.Length);

            CANFrame response;
            SDOTrRx(request, out response, timeout);
            return response != null && !SDOAbort(response) && GetCommandSpecifier(response) == SCS_INITIATE_DOWNLOAD;
        }

        /// <summary>
        /// Reads a text from index/subIndex, expedited or segmented. Trailing padding is trimmed.
        /// response is left unchanged on failure.
        /// </summary>
        public bool SDOUploadStringSeg(UInt16 index, byte subIndex, ref string response, UInt16 timeout)
        {
            CANFrame reply;
            SDOIntUpload(index, subIndex, out reply, timeout);
            if (reply == null || SDOAbort(reply))
                return false;

            StringBuilder text = new StringBuilder();
            int size;
            if (IsExpeditedUpload(reply))
            {
                // With s = 1, n tells how many of bytes 4..7 are unused; otherwise all 4 count.
                int count = (reply.FrameData[0] & 0x01) != 0 ? 4 - ((reply.FrameData[0] >> 2) & 0x03) : 4;
                for (int i = 0; i < count; i++)
                    text.Append((char)reply.FrameData[4 + i]);
                response = text.ToString().TrimEnd(ws_symbols);
                return true;
            }
            if (!IsSegmentedUpload(reply, out size))
                return false;

            bool toggle = false;
            while (true)
            {
                CANFrame request = new CANFrame(CANFunctionCode.SDO_rx, CANnodeID);
                SetCommandSpecifier((byte)ClientCommandSpecifier.SegDomainUpload, ref request);
                SetToggle(ref request, toggle);

                SDOTrRx(request, out reply, timeout);
                if (reply == null || SDOAbort(reply))
                    return false;
                if (GetCommandSpecifier(reply) != SCS_UPLOAD_SEGMENT || GetToggle(reply) != toggle)
                    return false;

                int valid = 7 - GetSegValidCount(reply);
                for (int i = 0; i < valid; i++)
                    text.Append((char)reply.FrameData[1 + i]);

                if (IsUploadCompleted(reply))
                    break;
                toggle = !toggle;
            }

            response = text.ToString().TrimEnd(ws_symbols);
            return true;
        }

        /// <summary>
        /// One byte per character (code points above 255 keep their low byte), so error-code
        /// characters survive the trip unchanged.
        /// </summary>
        private static byte[] StringToBytes(string value)
        {
            if (value == null) return new byte[0];
            byte[] data = new byte[value.Length];
            for (int i = 0; i < value.Length; i++)
                data[i] = (byte)value[i];
            return data;
        }

        #endregion

        #region OS interpreter

        /// <summary>
        /// Runs a text command on the drive's OS interpreter (object OS_COMMAND_INDEX) and returns
        /// its reply text.
        /// </summary>
        public bool OSCommand(string command, ref string response, UInt16 timeout)
        {
            if (!SDODownloadString(OS_COMMAND_INDEX, OS_COMMAND_SUB, command, timeout))
                return false;
            return SDOUploadStringSeg(OS_COMMAND_INDEX, OS_REPLY_SUB, ref response, timeout);
        }

        #endregion

        #region PDO

        /// <summary>
        /// Sends length bytes on RPDO pdoNumber (1..4) and waits for the drive's TPDO of the same
        /// number; received is replaced by the reply's data (as long as its DLC).
        /// </summary>
        public bool SyncWriteAndReadPDO2(int pdoNumber, byte[] data, UInt16 length, ref byte[] received, UInt16 timeout)
        {
            CANFunctionCode rxCode = (CANFunctionCode)((int)CANFunctionCode.PDO1_rx + (pdoNumber - 1) * 0x100);
            CANFunctionCode txCode = (CANFunctionCode)((int)CANFunctionCode.PDO1_tx + (pdoNumber - 1) * 0x100);

            CANFrame request = new CANFrame();
            request.InitializeFrame(rxCode, CANnodeID, data, length);

            CANFrame reply = TransmitReceive(request, txCode, timeout);
            if (reply == null) return false;

            received = new byte[reply.Length];
            Array.Copy(reply.FrameData, received, reply.Length);
            return true;
        }

        #endregion

        #region SimplIQ record header

        // Layout of the first upload segment of a SimplIQ record (BH), decided here; the header fits
        // in the segment's 7 data bytes:
        //   byte 1    : bits 0..3 variable type, bits 4..7 represent code (0 = 2-byte samples,
        //               else 4-byte samples)
        //   bytes 2..3: record length (number of samples), Int16 LE
        //   bytes 4..5: time multiplier, Int16 LE
        //   bytes 6..7: record factor, IEEE 754 half precision LE
        // The stand-in drive builds the header the same way.

        /// <summary>
        /// SimplIQ record header: the time multiplier.
        /// </summary>
        public Int16 GetTimeMultiPlier(CANFrame f)
        {
            return BitConverter.ToInt16(f.FrameData, 4);
        }

        /// <summary>
        /// SimplIQ record header: the variable type.
        /// </summary>
        public byte GetVarType(CANFrame f)
        {
            return (byte)(f.FrameData[1] & 0x0F);
        }

        /// <summary>
        /// SimplIQ record header: the record factor.
        /// </summary>
        public float GetDoubleRecordFactor(CANFrame f)
        {
            return (float)BitConverter.ToHalf(f.FrameData, 6);
        }

        /// <summary>
        /// SimplIQ record header: the record factor's bits as an integer (as in the Gold header).
        /// </summary>
        public Int32 GetIntRecordFactor(CANFrame f)
        {
            return BitConverter.SingleToInt32Bits(GetDoubleRecordFactor(f));
        }

        /// <summary>
        /// SimplIQ record header: the number of samples.
        /// </summary>
        public Int16 GetRecordLength(CANFrame f)
        {
            return BitConverter.ToInt16(f.FrameData, 2);
        }

        /// <summary>
        /// SimplIQ record header: the represent code (0 = 2-byte samples).
        /// </summary>
        public byte GetDataRepresent(CANFrame f)
        {
            return (byte)(f.FrameData[1] >> 4);
        }

        #endregion
    }
}
