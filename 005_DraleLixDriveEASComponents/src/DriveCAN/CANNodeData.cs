using System;
using System.Threading;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// The last frame received from one node for each kind of traffic, each with an event that is
    /// set when a new frame has been stored.
    /// </summary>
    public class CANNodeData
    {
        /// <summary>
        /// Creates empty buffers for the node.
        /// </summary>
        public CANNodeData(UInt16 nodeID)
        {
            CANFrameEMCY = new CANFrame(CANFunctionCode.SYNC, nodeID);
            CANFramePDO1 = new CANFrame(CANFunctionCode.PDO1_tx, nodeID);
            CANFramePDO2 = new CANFrame(CANFunctionCode.PDO2_tx, nodeID);
            CANFramePDO3 = new CANFrame(CANFunctionCode.PDO3_tx, nodeID);
            CANFramePDO4 = new CANFrame(CANFunctionCode.PDO4_tx, nodeID);
            CANFrameSDO = new CANFrame(CANFunctionCode.SDO_tx, nodeID);
            EventPDO1 = new AutoResetEvent(false);
            EventPDO2 = new AutoResetEvent(false);
            EventPDO3 = new AutoResetEvent(false);
            EventPDO4 = new AutoResetEvent(false);
            EventSDO = new AutoResetEvent(false);
        }

        #region Frames

        /// <summary>
        /// Last EMCY (or SYNC) frame.
        /// </summary>
        public CANFrame CANFrameEMCY { get; private set; }

        /// <summary>
        /// Last PDO1 frame.
        /// </summary>
        public CANFrame CANFramePDO1 { get; private set; }

        /// <summary>
        /// Last PDO2 frame.
        /// </summary>
        public CANFrame CANFramePDO2 { get; private set; }

        /// <summary>
        /// Last PDO3 frame.
        /// </summary>
        public CANFrame CANFramePDO3 { get; private set; }

        /// <summary>
        /// Last PDO4 frame.
        /// </summary>
        public CANFrame CANFramePDO4 { get; private set; }

        /// <summary>
        /// Last SDO reply.
        /// </summary>
        public CANFrame CANFrameSDO { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Set when a PDO1 frame is stored.
        /// </summary>
        public AutoResetEvent EventPDO1 { get; private set; }

        /// <summary>
        /// Set when a PDO2 frame is stored.
        /// </summary>
        public AutoResetEvent EventPDO2 { get; private set; }

        /// <summary>
        /// Set when a PDO3 frame is stored.
        /// </summary>
        public AutoResetEvent EventPDO3 { get; private set; }

        /// <summary>
        /// Set when a PDO4 frame is stored.
        /// </summary>
        public AutoResetEvent EventPDO4 { get; private set; }

        /// <summary>
        /// Set when an SDO reply is stored.
        /// </summary>
        public AutoResetEvent EventSDO { get; private set; }

        #endregion

        #region Lookup

        /// <summary>
        /// The buffer for a function code (either direction); null for codes without one.
        /// </summary>
        public CANFrame GetFrame(CANFunctionCode functionCode)
        {
            switch (functionCode)
            {
                case CANFunctionCode.SYNC:
                    return CANFrameEMCY;
                case CANFunctionCode.PDO1_tx:
                case CANFunctionCode.PDO1_rx:
                    return CANFramePDO1;
                case CANFunctionCode.PDO2_tx:
                case CANFunctionCode.PDO2_rx:
                    return CANFramePDO2;
                case CANFunctionCode.PDO3_tx:
                case CANFunctionCode.PDO3_rx:
                    return CANFramePDO3;
                case CANFunctionCode.PDO4_tx:
                case CANFunctionCode.PDO4_rx:
                    return CANFramePDO4;
                case CANFunctionCode.SDO_tx:
                case CANFunctionCode.SDO_rx:
                    return CANFrameSDO;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The event for a function code (either direction); null for codes without one.
        /// </summary>
        public AutoResetEvent GetEvent(CANFunctionCode functionCode)
        {
            switch (functionCode)
            {
                case CANFunctionCode.PDO1_tx:
                case CANFunctionCode.PDO1_rx:
                    return EventPDO1;
                case CANFunctionCode.PDO2_tx:
                case CANFunctionCode.PDO2_rx:
                    return EventPDO2;
                case CANFunctionCode.PDO3_tx:
                case CANFunctionCode.PDO3_rx:
                    return EventPDO3;
                case CANFunctionCode.PDO4_tx:
                case CANFunctionCode.PDO4_rx:
                    return EventPDO4;
                case CANFunctionCode.SDO_tx:
                case CANFunctionCode.SDO_rx:
                    return EventSDO;
                default:
                    return null;
            }
        }

        #endregion
    }
}
