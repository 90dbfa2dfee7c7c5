using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;

using DraleLix.Drive.EASComponents.Utils;

namespace DraleLix.Drive.EASComponents.DriveCAN {
    /// <summary>
    /// Structure for CAN drive base. Contains all object dictionary, operation lock object and CAN node ID
    /// </summary>
    public class CANDriveBase : CANDS301 {
        /// <summary>
        /// A member that holds entire gallerex CAN object dictionary, including all available commands and identifiers
        /// </summary>
        protected static GallerexCANObjectDictionary oDict;

        /// <summary>
        /// A member that holds current axis name
        /// </summary>
        public string AxisName;

        #region Lock objects
        /// <summary>
        /// A lock for PDO1 operation. The resource is currently not in use
        /// </summary>
        protected Object lock_pdo1;

        /// <summary>
        /// A lock for PDO2 operation
        /// </summary>
        protected Object lock_pdo2;

        /// <summary>
        /// A lock for PDO3 operation. The resource is currently not in use
        /// </summary>
        protected Object lock_pdo3;

        /// <summary>
        /// A lock for PDO4 operation. The resource is currently not in use
        /// </summary>
        protected Object lock_pdo4;

        /// <summary>
        /// A lock for SDO operation
        /// </summary>
        protected Object lock_sdo;

        /// <summary>
        /// A lock for OS operation
        /// </summary>
        protected Object lock_OS_Command;

        /// <summary>
        /// A lock for all operation
        /// </summary>
        protected Object lock_SendCommand;
        #endregion

        /// <summary>
        /// Initializes the base object
        /// </summary>
        /// <param name="nodeID">node ID in CAN network</param>
        /// <param name="canBus">The actuall bus instance to connect to</param>
        /// <param name="axisName">The relevant axis name</param>
        public CANDriveBase(UInt16 nodeID, CANBus canBus, string axisName)
            : base(nodeID, canBus) {
            // Each drive instance gets its own lock objects, so locking serializes calls on one
            // drive only; two drives sharing a bus are not serialized by these locks.
            AxisName = axisName;
            lock_pdo1 = new Object();
            lock_pdo2 = new Object();
            lock_pdo3 = new Object();
            lock_pdo4 = new Object();
            lock_sdo = new Object();
            lock_OS_Command = new Object();
            lock_SendCommand = new Object();

            //lazy initialization of the entire object dictionary
            if (oDict == null)
                oDict = new GallerexCANObjectDictionary();
        }

        #region Data Convertion Utils
        /// <summary>
        /// Parses the error string driven from CAN string response
        /// </summary>
        /// <param name="errData">The CAN interpreted error code response</param>
        /// <returns></returns>
        protected string ProceedError(string errData) {
            String parsedString = String.Empty;
            // Only the first character is used. Casting the char to Int16 gives a negative value
            // for code points above 32767, which the next step flips to positive.
            Int16 byte_val = (Int16)errData[0];//first byte value. the important one

            if (byte_val < 0)
                byte_val *= -1;

            // For values above 127 the character is re-encoded with the system default code page,
            // and the first encoded byte is reported instead of the code point.
            if (byte_val > 127) {
                byte[] ba1 = System.Text.Encoding.Default.GetBytes(errData);
                parsedString = StringHelper.ToString(ba1[0]);
                return parsedString;
            }

            parsedString = StringHelper.ToString(byte_val);
            return parsedString;

        }
        #endregion
        #region Virtual machine Transmit/Receive methods
        //send a CAN frame object to the CAN Bus [(CANBus)base.CANbus], return true if the CAN object is sent successfuly
        protected bool VirtualTransmit(CANFrame cObj) {
            // With no bus attached, this returns false instead of throwing.
            return CANbus != null ? CANbus.VirtualTransmit(cObj) : false;
        }

        //receive a CAN frame object from the CAN Bus [(CANBus)base.CANbus], timeout - milliseconds before calling for timeout exception
        protected bool VirtualReceive(ref CANFrame cObj, int timeout) {
            return CANbus != null ? CANbus.VirtualReceive(ref cObj, timeout) : false;
        } 
        #endregion

        /// <summary>
        /// Connects to the bus.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="sendStartNode">if set to <c>true</c> [send start node].</param>
        /// <returns></returns>
        public bool Connect(int timeout, bool sendStartNode = true) {
            bool success = false;
            if (CANbus != null) {
                // The NMT reset and start are sent only after the bus itself connects. The 20 ms
                // sleeps give the node time to act on each NMT command before the next frame.
                success = CANbus.Connect(timeout);

                if (sendStartNode && success) {
                    success = SendNMT((byte)CANnodeID, NMTCommandSpecifier.ResetCommunication);
                    System.Threading.Thread.Sleep(20);
                    if (success) {
                        success = SendNMT((byte)CANnodeID, NMTCommandSpecifier.StartRemoteNode);
                        System.Threading.Thread.Sleep(20);
                    }
                }
                // The device is registered with the bus only on full success. On a CANBusGMAS bus
                // the node ID is then replaced by the ID that bus maps to this axis name, so
                // frames sent before this point use the constructor's ID.
                if (success) {
                    CANbus.AddDevice(this);
                    if (CANbus is CANBusGMAS)
                        CANnodeID = (CANbus as CANBusGMAS).GetDeviceId(AxisName);
                }
            }
            return success;
        }

        /// <summary>
        /// Disconnects from the bus
        /// </summary>
        public void Disconnect() {
            if (CANbus != null) {
                CANbus.RemoveDevice(this);
                // The bus is closed only when the last registered device leaves, so a bus shared
                // by several drives stays open until all of them disconnect.
                if (CANbus.ConnectedDevices.Count == 0)
                    CANbus.Disconnect();
            }

        }

        #region Operation params and queue

        /// <summary>
        /// Sends a drive command
        /// </summary>
        /// <param name="command">Gallerex controller command</param>
        /// <param name="response">Gallerex controller response</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        public bool SendCommand(string command, out string response, UInt16 timeout) {
            // The reply is rebuilt in the echoed form "cmd\r<answer>;". For example, "PX"
            // answering 100 gives "PX\r100;".
            string cmd = command + '\r';
            string resp_ce;
            if (SendCommandEchoOFF(command, out resp_ce, timeout)) {
                response = cmd + resp_ce + ';';
                return true;
            } else {
                // On failure, a numeric reply is turned into its character before the '?'. Any
                // other reply, including an empty one, gives just "cmd\r?;".
                int val;
                if (Int32.TryParse(resp_ce, out val))
                    response = cmd + ((char)val) + '?' + ';';
                else
                    response = cmd + '?' + ';';
                return false;
            }
        }

        /// <summary>
        /// Sends a drive command, with echo offset
        /// </summary>
        /// <param name="command">Gallerex controller command</param>
        /// <param name="response">Gallerex controller response</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        public bool SendCommandEchoOFF(string command, out string response, UInt16 timeout) {
            // One lock per drive covers the lookup and the whole transfer, so only one command per
            // drive is in progress at a time; the SDO and PDO locks taken inside are nested under
            // this one.
            lock (lock_SendCommand) {
                response = String.Empty;
                string cmd = command;
                // Commands unknown to the object dictionary fail before anything is sent on the
                // bus.
                DATA_OBJECT dObj = oDict.GetObjectByCommand(cmd);//parsing the command from str to object
                if (dObj == null)
                    return false;

                switch (dObj.Access) {
                    case DATA_OBJECT_ACCESS.SDO_UPLOAD:
                        // A failed transfer (timeout or abort) fails the command.
                        if (dObj.Type == DATA_OBJECT_TYPE.VisibleString) {
                            if (!SDOUploadStringSeg(dObj.Index, dObj.SubIndex, ref response, timeout))
                                return false;
                        } else if (!UploadRecordBySDOseg(dObj.Index, dObj.SubIndex, ref response, timeout))
                            return false;
                        break;
                    case DATA_OBJECT_ACCESS.SDO_DOWNLOAD:
                        if (!SDODownloadString(dObj.Index, dObj.SubIndex, cmd, timeout))
                            return false;
                        break;

                    case DATA_OBJECT_ACCESS.PDO_COMMAND:
                        if (!PDO2_TransmitReceiveSynch(cmd, ref response, timeout))
                            return false;
                        //if the command if IL in its form, response will be IL[.]=[val]. get val
                        if (response.IndexOf(cmd) == -1) {
                            return false;
                        }
                        // For a reply such as "PX=100" to the command "PX", everything after the
                        // command and one separator character is kept, giving "100". A reply equal
                        // to the command gives an empty value.
                        if (cmd.Length == response.Length)
                            response = string.Empty;
                        else
                            response = response.Substring(cmd.Length + 1, response.Length - cmd.Length - 1);
                        break;
                    case DATA_OBJECT_ACCESS.OS_COMMAND:
                        if (!OSCommand(cmd, ref response, timeout))
                            return false;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the native CAN command. currently expiriment
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="response">The response.</param>
        /// <param name="timeout">The timeout.</param>
        public void SendNativeCommand(string cmd, out string response, UInt16 timeout) {
            SendCommand(cmd, out response, timeout);
        }
        #endregion
        #region SDO Commands
        /// <summary>
        /// Uploads data from drive objects by SDO
        /// </summary>
        /// <param name="index">Gallerex object index</param>
        /// <param name="subindex">Gallerex object subindex</param>
        /// <param name="resp">The response.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="format"></param>
        /// <returns></returns>
        private bool UploadRecordBySDOseg(UInt16 index, byte subindex, ref string resp, UInt16 timeout, int format = 1) {
            lock (lock_sdo) {
                CANFrame respFrame = new CANFrame(CANFunctionCode.SDO_tx, CANnodeID);
                int expCount;
                // The initiate exchange decides the path: an abort frame, an expedited reply with
                // data in bytes 4..7, or a segmented reply. Any other frame fails the call.
                if (!SDOIntUpload(index, subindex, out respFrame, timeout)) {
                    return false;
                }

                if (respFrame == null) {
                    return false;
                }

                //if Abort frame is received
                if (SDOAbort(respFrame)) {
                    return false;
                }

                //if expedited SDO frame
                if (IsExpeditedUpload(respFrame)) {
                    string ans = String.Empty;

                    // The four expedited data bytes are each rendered by StringHelper.ToString and
                    // joined, then trailing ws_symbols are trimmed.
                    ans += StringHelper.ToString(respFrame.FrameData[4]);
                    ans += StringHelper.ToString(respFrame.FrameData[5]);
                    ans += StringHelper.ToString(respFrame.FrameData[6]);
                    ans += StringHelper.ToString(respFrame.FrameData[7]);

                    resp = ans.TrimEnd(ws_symbols);
                    return true;
                    //if segmented SDO
                }
                if (IsSegmentedUpload(respFrame, out expCount)) {
                    return SDORxRecord(timeout, ref resp, format);
                }


                //if not Abort and not expedited - return Abort the transaction
                return false;

            }
        }

        /// <summary>
        /// Reads segments until the drive marks the upload complete, and toggles the request each
        /// round. The first segment carries the record header used to size the buffer.
        /// </summary>
        protected virtual bool SDORxRecord(UInt16 timeout, ref string resp, int format) {

            int uploaded = 0;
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
            int ifactor = 0;//integer record factor
            int dataExp = 10;//the first 10 bytes include the data description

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

                // Each segment holds at most 7 data bytes. GetSegValidCount gives the unused
                // count, so 7 - n is the payload size; a negative value ends the transfer as a
                // failure.
                int validBytes = 7 - GetSegValidCount(respondFrame);


                if (first) {
                    first = false;
                    bh.varType = respondFrame.FrameData[1];
                    bh.represent = respondFrame.FrameData[2];
                    bh.dataLength = BitConverter.ToInt16(respondFrame.FrameData, 3);
                    if (bh.dataLength < 0) {
                        return false;
                    }
                    // The buffer is sized from the header as dataLength * represent / 2 plus 10
                    // header bytes. For example, length 100 with represent 4 gives 210 bytes.
                    buffData = new byte[(bh.dataLength * bh.represent / 2) + 10];
                }
                // This check keeps a segment from writing past the buffer sized from the first
                // header, if the drive sends more data than it announced.
                if (validBytes < 0 || uploaded + validBytes > buffData.Length) {
                    return false;
                }
                for (int i = 0; i < validBytes; i++) {
                    buffData[uploaded + i] = respondFrame.FrameData[i + 1];
                }
                uploaded += validBytes;
                //if the entire data was downloaded or greater than 2^24-16 bytes of data was transfered
                if (IsUploadCompleted(respondFrame))
                    break;

                SetToggle(ref rxedFrame, !GetToggle(respondFrame)); //flips the toggle bit, according to the CANOpen protocol
            }

            // The header is read again from the assembled buffer, where represent is halved before
            // use. This value, not the first-segment one, sets the sample width.
            bh.varType = buffData[0];
            bh.represent = (byte)(buffData[1] / 2); //represent is in bits. Downloading record is in bytes
            bh.dataLength = BitConverter.ToInt16(buffData, 2);
            // Before converting, the stated sample count times the width plus the 10-byte header
            // must fit in what was received.
            if (bh.dataLength < 0 || bh.dataLength * bh.represent + dataExp > buffData.Length) {
                return false;
            }
            bh.timeMultiplier = BitConverter.ToInt16(buffData, 4);
            // Bytes 6..9 are read twice, once as a float and once as an int; the int form is what
            // appears in the hex header.
            bh.fFactor = BitConverter.ToSingle(buffData, 6);
            ifactor = BitConverter.ToInt32(buffData, 6);

            //for good for now. convert the data stream into feasible type
            DataConverting(ref resp, bh, ifactor, dataExp, buffData);
            return true;
        }

        /// <summary>
        /// Builds a hex string: type (2 digits), represent*2 (2), length (4), time multiplier (4),
        /// int factor (8), then each sample with its bytes reversed. The buffer is modified in
        /// place.
        /// </summary>
        protected static void DataConverting(ref string resp, BH_HEAD bh, int ifactor, int dataExp, byte[] dataArr) {
            //constructing the variable header
            resp += StringHelper.ToString(bh.varType, "X2");
            resp += StringHelper.ToString(bh.represent*2, "X2");
            resp += StringHelper.ToString(bh.dataLength, "X4");
            resp += StringHelper.ToString(bh.timeMultiplier, "X4");
            resp += StringHelper.ToString(ifactor, "X8");

            byte[] tmpArr = null;
            // Samples are reversed in place to big-endian order, so each value prints most
            // significant byte first. Widths other than 2, 4 and 8 are printed unchanged.
            for (int i = dataExp; i < bh.dataLength * bh.represent + dataExp; i += bh.represent) {
                switch (bh.represent) {
                    case 2:
                        tmpArr = new byte[2];
                        tmpArr[0] = dataArr[i];
                        tmpArr[1] = dataArr[i + 1];
                        dataArr[i] = tmpArr[1];
                        dataArr[i + 1] = tmpArr[0];
                        break;
                    case 8:
                        tmpArr = new byte[8];
                        tmpArr[0] = dataArr[i];
                        tmpArr[1] = dataArr[i + 1];
                        tmpArr[2] = dataArr[i + 2];
                        tmpArr[3] = dataArr[i + 3];
                        tmpArr[4] = dataArr[i + 4];
                        tmpArr[5] = dataArr[i + 5];
                        tmpArr[6] = dataArr[i + 6];
                        tmpArr[7] = dataArr[i + 7];
                        dataArr[i] = tmpArr[7];
                        dataArr[i + 1] = tmpArr[6];
                        dataArr[i + 2] = tmpArr[5];
                        dataArr[i + 3] = tmpArr[4];
                        dataArr[i + 4] = tmpArr[3];
                        dataArr[i + 5] = tmpArr[2];
                        dataArr[i + 6] = tmpArr[1];
                        dataArr[i + 7] = tmpArr[0];
                        break;
                    case 4:
                        tmpArr = new byte[4];
                        tmpArr[0] = dataArr[i];
                        tmpArr[1] = dataArr[i + 1];
                        tmpArr[2] = dataArr[i + 2];
                        tmpArr[3] = dataArr[i + 3];
                        dataArr[i] = tmpArr[3];
                        dataArr[i + 1] = tmpArr[2];
                        dataArr[i + 2] = tmpArr[1];
                        dataArr[i + 3] = tmpArr[0];
                        break;
                }

            }
            // Only dataLength * represent bytes after the offset are printed, so any padding left
            // in the buffer is dropped.
            for (int i = dataExp; i < bh.dataLength * bh.represent + dataExp; i++) {
                resp += dataArr[i].ToString("X2");
            }
        }

        /// <summary>
        /// Sends a data block to the drive
        /// </summary>
        /// <param name="dataArr">The data to download</param>
        /// <param name="resp">The response.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        public bool SendData(byte[] dataArr, out string resp, UInt16 timeout) {
            resp = string.Empty;
            if (dataArr == null)
                return false;

            DATA_OBJECT dObj = new DATA_OBJECT("DL", DATA_OBJECT_ACCESS.SDO_DOWNLOAD, DATA_OBJECT_TYPE.VisibleString, 0x2031, 0x0, string.Empty);

            bool downloadSuccess = SDODownloadSeg(dObj.Index, dObj.SubIndex, dataArr.Length, dataArr, timeout);

            if (downloadSuccess) {
                // The first two bytes of the block, read little-endian, are checked for 0xFFFF to
                // tell a final block from a data block. A block shorter than 2 bytes throws here
                // after the download.
                UInt16 val = BitConverter.ToUInt16(new byte[] { dataArr[0], dataArr[1] }, 0);
                if (val == 0xFFFF)//download completed
                    resp = "ACK_CMPL;";
                else
                    resp = "ACK_DATA;";//acknowledge downloading
                return true;
            }
            //if download failed
            return false;
        }

        #endregion

        #region PDO streaming methods

        /// <summary>
        /// Performs the data PDO
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="resp">The response.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        private bool PDO2_TransmitReceiveSynch(string cmd, ref string resp, UInt16 timeout) {
            lock (lock_pdo2) {

                bool isIndex;
                UInt16 sndLength;
                byte[] data;
                PrepareCommandToSendByPDO2(cmd, out isIndex, out data, out sndLength);//initializing CAN frame
                byte[] dataRecv = new byte[CANFrame.MAX_DATA_LENGTH];
                //writing and receiving synchroniuosly
                bool success = SyncWriteAndReadPDO2(2, data, sndLength, ref dataRecv, timeout);

                //converting to CAN frame
                CANFrame rcv;
                if (success)
                    rcv = new CANFrame(CANFunctionCode.PDO2_tx, CANnodeID, dataRecv);
                else {
                    rcv = new CANFrame(CANFunctionCode.PDO2_tx, CANnodeID);
                    rcv.ClearData();
                }

                //cmd was not sent
                if (rcv == null) {
                    return false;//error occured
                }

                return ParsePDO(rcv, ref resp, isIndex);//parse and set the response
            }
        }

        /// <summary>
        /// Parses PDO request data
        /// </summary>
        /// <param name="obj">Response CAN frame</param>
        /// <param name="resp">The response.</param>
        /// <param name="isIndex">if set to <c>true</c> [is index].</param>
        /// <returns></returns>
        private bool ParsePDO(CANFrame obj, ref string resp, bool isIndex) {
            char[] cmd = new char[2];
            cmd.Initialize();
            cmd[0] = (char)obj.FrameData[0];
            cmd[1] = (char)obj.FrameData[1];

            Int16 iData = BitConverter.ToInt16(obj.FrameData, 2);
            Int32 iData4 = BitConverter.ToInt32(obj.FrameData, 4);
            // Bit 14 of the index word flags an error reply; the error code is then taken from
            // bytes 4..7.
            if ((iData & 0x4000) != 0) {//if returned error
                resp = StringHelper.ToString(iData4);
                return false;
            } else {//if no error returned
                // A 4-byte frame is the reply to a query with no value and is printed as the name
                // plus an optional index.
                if (obj.Length == 4) {//if the sent was interrogation
                    if (!isIndex) {
                        resp = new string(cmd);
                    } else {
                        resp = new string(cmd) + '[' + StringHelper.ToString(iData) + ']';
                    }
                    return true;
                } else {
                    bool isFloat = false;
                    // Bit 15 marks a float value. The flag bits are masked out so only the 14-bit
                    // index is printed; bytes 4..7 are then read as a float, otherwise as an
                    // Int32.
                    if ((iData & 0x8000) != 0) {
                        isFloat = true;
                        iData &= 0x3FFF;
                    }

                    float fVal = BitConverter.ToSingle(obj.FrameData, 4);
                    if (isFloat) {
                        if (!isIndex)
                            resp = new string(cmd) + '=' + StringHelper.ToString(fVal);
                        else
                            resp = new string(cmd) + '[' + StringHelper.ToString(iData) + ']' + '=' + StringHelper.ToString(fVal);
                    } else {
                        if (!isIndex)
                            resp = new string(cmd) + '=' + StringHelper.ToString(iData4);
                        else
                            resp = new string(cmd) + '[' + StringHelper.ToString(iData) + ']' + '=' + StringHelper.ToString(iData4);
                    }
                    return true;
                }
            }//end if error code
        }

        /// <summary>
        /// Prepares the data to communicate by PDO
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="isIndex">if set to <c>true</c> [is index].</param>
        /// <param name="data">The data.</param>
        /// <param name="sndLength">Length of the SND.</param>
        private void PrepareCommandToSendByPDO2(string cmd, out bool isIndex, out byte[] data, out UInt16 sndLength) {
            // Frame layout: bytes 0..1 hold the two command letters, bytes 2..3 hold the index
            // with bit 15 set for float, and bytes 4..7 hold the value when an '=' is present.
            int ia, ib, ie, idot;
            int iData = 0;

            isIndex = false;
            sndLength = 4;

            char[] tmp = cmd.ToCharArray();
            data = new byte[CANFrame.MAX_DATA_LENGTH];
            data.Initialize();
            // The command must be at least two characters long; a shorter one throws here.
            data[0] = (byte)tmp[0];
            data[1] = (byte)tmp[1];
            ia = cmd.IndexOf('[');
            ib = cmd.IndexOf(']');
            ie = cmd.IndexOf('=');
            idot = cmd.IndexOf('.');

            string tmpstr = string.Empty;
            if (ia != -1 && ib != -1) {
                tmpstr = cmd.Substring(ia + 1, ib - ia - 1);
                iData = tmpstr.ParseInt16();
                isIndex = true;
            }

            // Any '.' anywhere in the command marks a float, both for the address flag and for how
            // the value after '=' is parsed.
            if (idot != -1)
                iData |= (0x8000);//if the address contains dot, treat it as float address

            //adding address
            byte[] iTmp = BitConverter.GetBytes(iData);
            data[2] = iTmp[0];
            data[3] = iTmp[1];

            // With an assignment the frame length grows from 4 to 8. The drive's reply length is
            // then used to tell a query from an assignment.
            if (ie != -1) {
                tmpstr = cmd.Substring(ie + 1);
                byte[] val;

                if (idot != -1) {
                    //set float if the address contains dot
                    float fVal = tmpstr.ParseFloat();
                    val = BitConverter.GetBytes(fVal);
                } else {
                    Int32 iVal = tmpstr.ParseInt32();
                    val = BitConverter.GetBytes(iVal);
                }

                data[4] = val[0];
                data[5] = val[1];
                data[6] = val[2];
                data[7] = val[3];
                sndLength = 8;
            }//end if 
            return;
        }
        #endregion

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <param name="abortCode">The abort code.</param>
        /// <param name="devError">The dev error.</param>
        /// <returns></returns>
        private string GetDescription(int abortCode, out string devError) {
            devError = string.Empty;

            string abortMsg = string.Empty;
            // Any code not listed below keeps this prefix text as the description.
            abortMsg = "SDO Abort:\n ";

            switch (abortCode) {
                case 0x05040000:
                    abortMsg = "Toggle bit not alternated.";
                    break;
                case 0x05040001:
                    abortMsg = "TClient/server command specifier not valid or unknown.";
                    break;
                case 0x05040005:
                    abortMsg = "Out of memory.";
                    break;
                case 0x06010000:
                    abortMsg = "Unsupported access to an object.";
                    break;
                case 0x06010001:
                    abortMsg = "Attempt to read a write only object.";
                    break;
                case 0x06010002:
                    abortMsg = "Attempt to write a read only object.";
                    break;
                case 0x06020000:
                    abortMsg = "Object does not exist in the object dictionary.";
                    break;
                case 0x06040041:
                    abortMsg = "Object cannot be mapped to the PDO.";
                    break;
                case 0x06040042:
                    abortMsg = "The number and length of the objects to be mapped would exceed PDO length.";
                    break;
                case 0x06040043:
                    abortMsg = "General parameter incompatibility reason.";
                    break;
                case 0x06040047:
                    abortMsg = "General internal incompatibility in the device.";
                    break;
                case 0x06060000:
                    abortMsg = "Access failed due to an hardware error.";
                    break;
                case 0x06070010:
                    abortMsg = "Data type does not match, length of service parameter does not match.";
                    break;
                case 0x06070012:
                    abortMsg = "Data type does not match, length of service parameter too high.";
                    break;
                case 0x06070013:
                    abortMsg = "Data type does not match, length of service parameter too low.";
                    break;
                case 0x06090011:
                    abortMsg = "Sub-index does not exist.";
                    break;
                case 0x06090030:
                    abortMsg = "Value range of parameter exceeded (only for write access).";
                    break;
                case 0x06090031:
                    abortMsg = "Value of parameter written too high.";
                    break;
                case 0x06090032:
                    abortMsg = "Value of parameter written too low.";
                    break;
                case 0x06090036:
                    abortMsg = "Maximum value is less than minimum value.";
                    break;
                case 0x08000020:
                    abortMsg = "Data cannot be transferred or stored to the application.";
                    break;
                case 0x08000021:
                    abortMsg = "Data cannot be transferred or stored to the application because of local control.";
                    break;
                case 0x08000022:
                    abortMsg = "Data cannot be transferred or stored to the application because of the present device state.";
                    break;
                case 0x08000023:
                    abortMsg = "Object dictionary dynamic generation fails or no object dictionary is present (e.g. object dictionary is generated from file and generation fails because of a file error).";
                    break;
                case 0x08000000:
                    abortMsg = "SDO Aborted with general error!\n";
                    break;
            }

            // After every abort, the drive's error code is also fetched with "EC", which is a full
            // command round trip with a 500 ms timeout.
            SendCommand("EC", out devError, 500);
            return abortMsg;
        }
    }
}
