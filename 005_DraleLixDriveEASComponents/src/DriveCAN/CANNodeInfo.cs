using System;
using System.Net;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// Settings of one CAN node, filled in by DriveCommunicationFactory.
    /// </summary>
    public class CANNodeInfo : ICANNodeInfo
    {
        #region Constructors

        /// <summary>
        /// A node behind a board on this computer (Kvaser, IXXAT).
        /// </summary>
        public CANNodeInfo(CANBoardManufacturer manufacturer, string boardBaudRate, uint busID, ushort nodeID, CANNodeType nodeType)
        {
            Manufacturer = manufacturer;
            BaudRate = boardBaudRate;
            BusID = busID;
            NodeID = nodeID;
            NodeType = nodeType;
            AxisName = string.Empty;
        }

        /// <summary>
        /// A node behind a motion controller reached over Ethernet (GMAS); the controller maps
        /// the axis name to the node ID.
        /// </summary>
        public CANNodeInfo(CANBoardManufacturer manufacturer, IPAddress boardIP, IPAddress boardIPHost, string axisName, CANNodeType nodeType)
        {
            Manufacturer = manufacturer;
            CANBoardIP = boardIP;
            CANBoardIPHost = boardIPHost;
            AxisName = axisName;
            NodeType = nodeType;
            BaudRate = string.Empty;
            // The controller tells the real node ID once the axis is connected.
            NodeID = 1;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The board that reaches the bus.
        /// </summary>
        public CANBoardManufacturer Manufacturer { get; private set; }

        /// <summary>
        /// Bus bit rate as typed by the user.
        /// </summary>
        public string BaudRate { get; private set; }

        /// <summary>
        /// Channel of the board.
        /// </summary>
        public uint BusID { get; private set; }

        /// <summary>
        /// CANopen node ID of the drive.
        /// </summary>
        public ushort NodeID { get; private set; }

        /// <summary>
        /// Axis name of the drive on the controller.
        /// </summary>
        public string AxisName { get; private set; }

        /// <summary>
        /// The kind of drive on the node.
        /// </summary>
        public CANNodeType NodeType { get; private set; }

        /// <summary>
        /// Address of the controller.
        /// </summary>
        public IPAddress CANBoardIP { get; private set; }

        /// <summary>
        /// Address of this computer's network card towards the controller.
        /// </summary>
        public IPAddress CANBoardIPHost { get; private set; }

        #endregion
    }
}
