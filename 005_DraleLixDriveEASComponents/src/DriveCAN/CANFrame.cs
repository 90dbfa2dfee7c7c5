using System;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// One CAN frame: function code and node ID (together the COB-ID), up to 8 data bytes and the
    /// data length. FrameData is always 8 bytes long; Length is the DLC.
    /// </summary>
    public class CANFrame
    {
        /// <summary>
        /// Number of data bytes a classic CAN frame holds.
        /// </summary>
        public const int MAX_DATA_LENGTH = 8;

        #region Constructors

        /// <summary>
        /// An empty NMT frame with 8 zero bytes.
        /// </summary>
        public CANFrame()
            : this(CANFunctionCode.NMT, 0)
        {
        }

        /// <summary>
        /// A frame for the node with 8 zero bytes.
        /// </summary>
        public CANFrame(CANFunctionCode functionCode, UInt16 nodeID)
        {
            FunctionCode = functionCode;
            NodeID = nodeID;
            FrameData = new byte[MAX_DATA_LENGTH];
            Length = MAX_DATA_LENGTH;
        }

        /// <summary>
        /// A frame for the node holding data; the length is the data's length (at most 8).
        /// </summary>
        public CANFrame(CANFunctionCode functionCode, UInt16 nodeID, byte[] data)
            : this(functionCode, nodeID)
        {
            SetData(data);
        }

        /// <summary>
        /// A frame rebuilt from its COB-ID and data.
        /// </summary>
        public CANFrame(int cobID, byte[] data)
            : this(CobIDToFunctionCode(cobID), CobIDToNodeID(cobID))
        {
            SetData(data);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The function code (bits 7..10 of the COB-ID).
        /// </summary>
        public CANFunctionCode FunctionCode { get; private set; }

        /// <summary>
        /// The node the frame is sent to or comes from.
        /// </summary>
        public UInt16 NodeID { get; private set; }

        /// <summary>
        /// The 11-bit identifier. NMT frames always use 0x000; every other code adds the node ID.
        /// </summary>
        public int CobID
        {
            get
            {
                if (FunctionCode == CANFunctionCode.NMT)
                    return 0;
                return (int)FunctionCode + NodeID;
            }
        }

        /// <summary>
        /// The data bytes (always 8; bytes past Length are zero or stale).
        /// </summary>
        public byte[] FrameData { get; private set; }

        /// <summary>
        /// The data length code (0..8).
        /// </summary>
        public int Length { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Sets the identity of the frame and copies length bytes of data (at most 8).
        /// </summary>
        public void InitializeFrame(CANFunctionCode functionCode, UInt16 nodeID, byte[] data, UInt16 length)
        {
            FunctionCode = functionCode;
            NodeID = nodeID;
            ClearData();
            int count = Math.Min(Math.Min((int)length, MAX_DATA_LENGTH), data == null ? 0 : data.Length);
            if (count > 0)
                Array.Copy(data, FrameData, count);
            Length = Math.Min((int)length, MAX_DATA_LENGTH);
        }

        /// <summary>
        /// Copies data into the frame (at most 8 bytes) and sets the length to match.
        /// </summary>
        public void SetData(byte[] data)
        {
            ClearData();
            if (data == null)
            {
                Length = 0;
                return;
            }
            int count = Math.Min(data.Length, MAX_DATA_LENGTH);
            Array.Copy(data, FrameData, count);
            Length = count;
        }

        /// <summary>
        /// Zeroes all 8 data bytes; the length stays.
        /// </summary>
        public void ClearData()
        {
            Array.Clear(FrameData, 0, FrameData.Length);
        }

        /// <summary>
        /// The function code of a COB-ID; 0x000 is NMT.
        /// </summary>
        public static CANFunctionCode CobIDToFunctionCode(int cobID)
        {
            return (CANFunctionCode)(cobID & 0x780);
        }

        /// <summary>
        /// The node ID of a COB-ID (its low 7 bits).
        /// </summary>
        public static UInt16 CobIDToNodeID(int cobID)
        {
            return (UInt16)(cobID & 0x007F);
        }

        #endregion
    }
}
