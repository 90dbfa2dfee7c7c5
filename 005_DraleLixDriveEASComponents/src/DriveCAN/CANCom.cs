using System;
using System.Collections.Generic;
using DraleLix.Drive.EASComponents.DriveCAN.IXXAT;
using DraleLix.Drive.EASComponents.DriveCAN.Kvaser;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// Transport of DriveCANCommunication: one drive (node) on a CAN bus. Text commands run
    /// through CANDriveBase, which answers in the same echoed form as the serial and IP links.
    /// Drives on the same board share one bus.
    /// </summary>
    internal class CANCom : IComType
    {
        #region Fields

        /// <summary>
        /// How long the bus may take to open.
        /// </summary>
        private const int CONNECT_TIMEOUT_MS = 1000;

        private static readonly Dictionary<string, CANBus> _buses = new Dictionary<string, CANBus>();

        private CANDriveBase _drive;

        #endregion

        #region Properties

        /// <summary>
        /// True while the drive is registered on an open bus.
        /// </summary>
        public bool Connected { get; private set; }

        #endregion

        #region IComType Members

        /// <summary>
        /// Gets or creates the bus of the node's board, creates the drive (CANDriveSimpleIQ for a
        /// SimplIQ node, else CANDriveBase) and connects it.
        /// </summary>
        public bool Connect(IDriveCommunicationInfo comInfo, out IDriveErrorObject errorObj)
        {
            if (comInfo == null)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ClassParameterNulll, "CommunicationInfo is null");
                return false;
            }
            ICANNodeInfo node = comInfo.CANNodeInfo;
            if (node == null)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ClassParameterNulll, "CommunicationInfo.CANNodeInfo is null");
                return false;
            }
            if (Connected)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ConnectionError, "Device already connected");
                return false;
            }

            CANBus bus = GetBus(node);
            if (node.NodeType == CANNodeType.SimplIQ)
                _drive = new CANDriveSimpleIQ(node.NodeID, bus, node.AxisName);
            else
                _drive = new CANDriveBase(node.NodeID, bus, node.AxisName);

            // On a GMAS bus a node can send only after it has been added, which Connect does last,
            // so the NMT start-up frames are not sent there.
            bool sendStartNode = !(bus is CANBusGMAS);
            if (!_drive.Connect(CONNECT_TIMEOUT_MS, sendStartNode))
            {
                // Closes the bus again when no other drive uses it.
                _drive.Disconnect();
                _drive = null;
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ConnectionError, "CAN bus could not be opened");
                return false;
            }

            errorObj = null;
            Connected = true;
            return true;
        }

        /// <summary>
        /// Removes the drive from its bus; the bus closes when no drive is left on it.
        /// </summary>
        public void Disconnect()
        {
            Connected = false;
            if (_drive != null)
            {
                try
                {
                    _drive.Disconnect();
                }
                catch
                {
                }
                _drive = null;
            }
        }

        /// <summary>
        /// Runs a text command; the reply is "cmd\r" + value + ";" or "cmd\r" + code + "?;".
        /// Returns an empty reply when not connected.
        /// </summary>
        public void SendCommand(string command, out string response, int timeout)
        {
            response = string.Empty;
            if (!Connected) return;
            _drive.SendCommand(command, out response, ToUInt16(timeout));
        }

        /// <summary>
        /// Downloads a data block (object 0x2031); the reply is ACK_DATA; or ACK_CMPL;.
        /// </summary>
        public bool SendBinary(byte[] data, int timeOut, out string response)
        {
            response = string.Empty;
            if (!Connected) return false;
            return _drive.SendData(data, out response, ToUInt16(timeOut));
        }

        /// <summary>
        /// Raw binary reads have no CAN form.
        /// </summary>
        public bool ReadBinary(string command, uint SizeToRead, int TimeOut, out byte[] Data)
        {
            Data = null;
            return false;
        }

        /// <summary>
        /// Raw binary reads have no CAN form.
        /// </summary>
        public bool ReadBinaryBH(string command, uint sizeHeadersToRead, int timeOut, out byte[] data)
        {
            data = null;
            return false;
        }

        #endregion

        #region Helpers

        private static UInt16 ToUInt16(int timeout)
        {
            return (UInt16)Math.Max(0, Math.Min(timeout, UInt16.MaxValue));
        }

        /// <summary>
        /// The bus of the node's board, shared by key with the drives already on it.
        /// </summary>
        private static CANBus GetBus(ICANNodeInfo node)
        {
            CANBus bus;
            switch (node.Manufacturer)
            {
                case CANBoardManufacturer.GMAS:
                    bus = new CANBusGMAS(node);
                    break;
                case CANBoardManufacturer.IXXAT:
                    bus = new CANBusIXXAT(node);
                    break;
                default:
                    bus = new CANBusKvaser(node);
                    break;
            }

            lock (_buses)
            {
                CANBus existing;
                if (_buses.TryGetValue(bus.GetBusKey(), out existing))
                    return existing;
                _buses.Add(bus.GetBusKey(), bus);
                return bus;
            }
        }

        #endregion
    }
}
