using System;
using System.Collections.Generic;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    /// <summary>
    /// A CAN bus shared by the drives connected through it. Replies are kept per node in
    /// CANNodeData buffers; a subclass moves frames to and from the real interface.
    /// </summary>
    public abstract class CANBus
    {
        #region Fields

        private readonly Dictionary<UInt16, CANNodeData> _nodes = new Dictionary<UInt16, CANNodeData>();
        private readonly object _nodesLock = new object();

        #endregion

        /// <summary>
        /// Creates a bus with no devices.
        /// </summary>
        protected CANBus()
        {
            ConnectedDevices = new List<CANDriveBase>();
        }

        #region Properties

        /// <summary>
        /// The drives registered on this bus; the bus is closed when the last one leaves.
        /// </summary>
        public List<CANDriveBase> ConnectedDevices { get; private set; }

        /// <summary>
        /// The receive buffers of a node, created on first use, so the result is never null.
        /// </summary>
        public CANNodeData this[UInt16 nodeID]
        {
            get
            {
                lock (_nodesLock)
                {
                    CANNodeData data;
                    if (!_nodes.TryGetValue(nodeID, out data))
                    {
                        data = new CANNodeData(nodeID);
                        _nodes.Add(nodeID, data);
                    }
                    return data;
                }
            }
        }

        #endregion

        #region Connection

        /// <summary>
        /// Opens the bus. The base has nothing to open and succeeds; subclasses open their
        /// interface after calling it.
        /// </summary>
        public virtual bool Connect(int timeout)
        {
            return true;
        }

        /// <summary>
        /// Closes the bus.
        /// </summary>
        public virtual void Disconnect()
        {
        }

        /// <summary>
        /// Registers a drive on the bus (once).
        /// </summary>
        public virtual void AddDevice(CANDriveBase canNode)
        {
            lock (ConnectedDevices)
            {
                if (!ConnectedDevices.Contains(canNode))
                    ConnectedDevices.Add(canNode);
            }
        }

        /// <summary>
        /// Removes a drive from the bus.
        /// </summary>
        public virtual void RemoveDevice(CANDriveBase canNode)
        {
            lock (ConnectedDevices)
            {
                ConnectedDevices.Remove(canNode);
            }
        }

        /// <summary>
        /// The key under which drives share this bus.
        /// </summary>
        public virtual string GetBusKey()
        {
            return GetType().Name;
        }

        #endregion

        #region Transmit / receive

        /// <summary>
        /// Sends one frame; true when it went out.
        /// </summary>
        public abstract bool VirtualTransmit(CANFrame cObj);

        /// <summary>
        /// Waits up to timeout ms for the node's buffer of cObj's function code to be refilled,
        /// then copies that frame (data and length) into cObj. False on timeout.
        /// </summary>
        public virtual bool VirtualReceive(ref CANFrame cObj, int timeout)
        {
            CANNodeData nodeData = this[cObj.NodeID];
            CANFrame stored = nodeData.GetFrame(cObj.FunctionCode);
            if (!nodeData.GetEvent(cObj.FunctionCode).WaitOne(timeout)) return false;

            lock (stored)
            {
                cObj.InitializeFrame(cObj.FunctionCode, cObj.NodeID, stored.FrameData, (UInt16)stored.Length);
            }
            return true;
        }

        /// <summary>
        /// Called after a received frame has been stored in its node's buffer; the waiting
        /// request already takes it from there, so nothing else is done.
        /// </summary>
        protected void FireReceiveFrame(CANFrame cObj)
        {
        }

        #endregion
    }
}
