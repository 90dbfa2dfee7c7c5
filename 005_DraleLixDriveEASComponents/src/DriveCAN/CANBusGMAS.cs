/*
 * Connects a CANBus to a GMAS controller through MMCLibDotNET and carries CAN frames over that
 * connection. Each added drive gets an MMCSingleAxis keyed by axis name and bound to the current
 * handle. Connect keeps a handle that is still online, or opens an RPC connection on port 5001 and
 * rebinds every axis to the new handle. VirtualTransmit sends a frame through the axis matching
 * its node ID and passes the reply to ReceiveProcessing, which files it in the node's per-function
 * slot. VirtualReceive later copies that stored data into the caller's frame.
 */
using System;
using System.Collections.Generic;
using DraleLix.Drive.EASComponents.Utils;
using System.Net;
using GallerexMotionControl.GMAS.EASComponents.MMCLibDotNET;
using GallerexMotionControl.GMAS.EASComponents.MMCLibDotNET.InternalArgs;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    public class CANBusGMAS : CANBus
    {
        /// <summary>
        /// Connection handle; 0 means not connected, which makes Connect skip the online check and
        /// call ConnectRPC.
        /// </summary>
        int handle;

        private IPAddress CANBoardIP { get; set; }
        private IPAddress CANBoardIPHost { get; set; }

        /// <summary>
        /// One MMCSingleAxis per axis name, each built with the handle value held when it was
        /// created.
        /// </summary>
        Dictionary<String, MMCSingleAxis> Nodes = new Dictionary<String, MMCSingleAxis>();

        public CANBusGMAS(ICANNodeInfo canBusInfo)
        {
            CANBoardIP = canBusInfo.CANBoardIP;
            CANBoardIPHost = canBusInfo.CANBoardIPHost;
        }

        /// <summary>
        /// Starts from an existing handle, which Connect keeps without reconnecting while
        /// MMCConnection.IsOnline reports it online.
        /// </summary>
        public CANBusGMAS(int gmasHandle, IPAddress gmasIP, IPAddress gmasHostIP)
        {
            handle = gmasHandle;
            CANBoardIP = gmasIP;
            CANBoardIPHost = gmasHostIP;
        }


        public override void AddDevice(CANDriveBase canNode)
        {
            base.AddDevice(canNode);

            // Dropping an existing entry first lets a device with an already registered axis name
            // replace the old axis, where Dictionary.Add alone would throw.
            if (Nodes.ContainsKey(canNode.AxisName))
            {
                Nodes.Remove(canNode.AxisName);
            }

            // The axis is bound to the handle current at this moment; Connect binds the axes
            // again when it obtains a new handle.
            Nodes.Add(canNode.AxisName, new MMCSingleAxis(canNode.AxisName, handle));
        }

        public override void RemoveDevice(CANDriveBase canNode)
        {
            base.RemoveDevice(canNode);

            if (Nodes.ContainsKey(canNode.AxisName))
            {
                Nodes.Remove(canNode.AxisName);
            }
        }

        public UInt16 GetDeviceId(String axisName)
        {
            if (Nodes.ContainsKey(axisName))
            {
                return Nodes[axisName].DriveID;
            }

            return 1;
        }




        public override bool Connect(int timeout)
        {
            // A failing base Connect returns false before handle is touched.
            if (!base.Connect(timeout)) return false;

            //connect over ethernet

            if ((handle != 0) && (MMCConnection.IsOnline(handle))) return true;

            int h = 0;
            int status = MMCConnection.ConnectRPC(CANBoardIP, CANBoardIPHost, 5001, out h);

            if (status == 0)
            {
                handle = h;
                // Iterates over a copy of the keys so that assigning into Nodes does not change
                // the collection being enumerated; every axis is recreated on the new handle.
                foreach (String axisName in new List<String>(Nodes.Keys))
                {
                    Nodes[axisName] = new MMCSingleAxis(axisName, handle);
                }
                return true;
            }
            else
            {
                // Resetting to 0 makes the next Connect retry ConnectRPC instead of checking a
                // stale handle.
                handle = 0;
                return false;
            }
        }

        /// <summary>
        /// Uses the first axis whose DriveID equals the frame's NodeID and processes the reply
        /// before returning; false when no axis matches or the library call throws.
        /// </summary>
        public override bool VirtualTransmit(CANFrame cObj)
        {
            MMCSingleAxis node = GetMMCNodeFromId(cObj.NodeID);
            if (node == null) return false;

            try
            {
                SendReceiveCANRawData recv;

                node.SendAndReceiveCANRawData(cObj.CobID, (byte)cObj.Length, cObj.FrameData, out recv);

                // The reply is filed under the sent frame's COB-ID, so its function code and node
                // ID come from the request.
                ReceiveProcessing(cObj.CobID, recv.Data, recv.DataLength);
            }
            catch
            { 
                return false; 
            }

            return true;
        }

        /// <summary>
        /// Does not wait for new data: it copies whatever ReceiveProcessing last stored for the
        /// node and returns true even if nothing arrived for that function code.
        /// </summary>
        public override bool VirtualReceive(ref CANFrame cObj, int timeout)
        {
            if (cObj == null) return false;

            CANNodeData canData = this[cObj.NodeID];
            CopyCANObjectData(cObj, canData);

            return true;
        }

        private void ReceiveProcessing(int cobID, byte[] data, int dataLength)
        {
            // The 11-bit COB-ID splits into function code (mask 0x780) and node ID (low 7 bits);
            // e.g. 0x185 gives function bits 0x180 and node 5.
            CANFunctionCode func = (CANFunctionCode)(cobID & 0x780);
            UInt16 id = (UInt16)(cobID & 0x007F);

            CANNodeData canData = this[id];

            switch (func)
            {
                case CANFunctionCode.SYNC:
                    canData.CANFrameEMCY.InitializeFrame(func, id, data, (UInt16)dataLength);
                    this.FireReceiveFrame(canData.CANFrameEMCY);
                    break;
                // Each PDO and SDO case stores the frame before setting its event and raising the
                // receive event, so a woken waiter reads the new data.
                case CANFunctionCode.PDO1_rx:
                    canData.CANFramePDO1.InitializeFrame(func, id, data, (UInt16)dataLength);
                    canData.EventPDO1.Set();
                    this.FireReceiveFrame(canData.CANFramePDO1);
                    break;
                case CANFunctionCode.PDO2_rx:
                    canData.CANFramePDO2.InitializeFrame(func, id, data, (UInt16)dataLength);
                    canData.EventPDO2.Set();
                    this.FireReceiveFrame(canData.CANFramePDO2);
                    break;
                case CANFunctionCode.PDO3_rx:
                    canData.CANFramePDO3.InitializeFrame(func, id, data, (UInt16)dataLength);
                    canData.EventPDO3.Set();
                    this.FireReceiveFrame(canData.CANFramePDO3);
                    break;
                case CANFunctionCode.PDO4_rx:
                    canData.CANFramePDO4.InitializeFrame(func, id, data, (UInt16)dataLength);
                    canData.EventPDO4.Set();
                    this.FireReceiveFrame(canData.CANFramePDO4);
                    break;
                case CANFunctionCode.SDO_rx:
                    canData.CANFrameSDO.InitializeFrame(func, id, data, (UInt16)dataLength);
                    canData.EventSDO.Set();
                    this.FireReceiveFrame(canData.CANFrameSDO);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps the requested transmit function code to the slot ReceiveProcessing fills; any other
        /// code leaves cObj unchanged.
        /// </summary>
        private static void CopyCANObjectData(CANFrame cObj, CANNodeData nodeData)
        {
            switch (cObj.FunctionCode)
            {
                case CANFunctionCode.SDO_tx:
                    cObj.SetData(nodeData.CANFrameSDO.FrameData);
                    break;
                case CANFunctionCode.PDO1_tx:
                    cObj.SetData(nodeData.CANFramePDO1.FrameData);
                    break;
                case CANFunctionCode.PDO2_tx:
                    cObj.SetData(nodeData.CANFramePDO2.FrameData);
                    break;
                case CANFunctionCode.PDO3_tx:
                    cObj.SetData(nodeData.CANFramePDO3.FrameData);
                    break;
                case CANFunctionCode.PDO4_tx:
                    cObj.SetData(nodeData.CANFramePDO4.FrameData);
                    break;

                default:
                    break;
            }
        }

        private MMCSingleAxis GetMMCNodeFromId(UInt16 id)
        {
            foreach (MMCSingleAxis axis in Nodes.Values)
            {
                if (axis.DriveID == id) return axis;
            }

            return null;
        }

        public override String GetBusKey()
        {
            return string.Format("GMAS{0}", CANBoardIP);
        }

        /// <summary>
        /// Builds the same string as the instance overload, so both agree for one board IP.
        /// </summary>
        public static String GetBusKey(ICANNodeInfo node)
        {
            return string.Format("GMAS{0}", node.CANBoardIP);
        }


    }
}
