using System;
using System.Net;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// Describes one drive on a CAN bus and the board that reaches the bus.
    /// </summary>
    public interface ICANNodeInfo
    {
        /// <summary>
        /// The board that reaches the bus.
        /// </summary>
        CANBoardManufacturer Manufacturer { get; }

        /// <summary>
        /// Bus bit rate as typed by the user (Kvaser, IXXAT).
        /// </summary>
        string BaudRate { get; }

        /// <summary>
        /// Channel of the board (Kvaser, IXXAT).
        /// </summary>
        uint BusID { get; }

        /// <summary>
        /// CANopen node ID of the drive (Kvaser, IXXAT).
        /// </summary>
        ushort NodeID { get; }

        /// <summary>
        /// Axis name of the drive on the controller (GMAS).
        /// </summary>
        string AxisName { get; }

        /// <summary>
        /// The kind of drive on the node.
        /// </summary>
        CANNodeType NodeType { get; }

        /// <summary>
        /// Address of the controller (GMAS).
        /// </summary>
        IPAddress CANBoardIP { get; }

        /// <summary>
        /// Address of this computer's network card towards the controller (GMAS).
        /// </summary>
        IPAddress CANBoardIPHost { get; }
    }
}
