using System;
using System.Globalization;
using System.Threading;
using canlibCLSNET;

namespace DraleLix.Drive.EASComponents.DriveCAN.Kvaser
{
    /// <summary>
    /// Bus reached through a Kvaser board (canlib). A receive thread stores every frame from the
    /// bus in its node's buffer, keyed on the received COB-ID, and sets the buffer's event.
    /// </summary>
    public class CANBusKvaser : CANBus
    {
        #region Fields

        /// <summary>
        /// How long one blocking read waits before the thread checks whether to stop.
        /// </summary>
        private const long READ_POLL_MS = 100;

        private readonly int _channel;
        private readonly string _baudRate;
        private readonly object _writeLock = new object();
        private int _handle = -1;
        private Thread _receiveThread;
        private volatile bool _stop;

        #endregion

        /// <summary>
        /// A bus on the board channel BusID at BaudRate.
        /// </summary>
        public CANBusKvaser(ICANNodeInfo canBusInfo)
        {
            _channel = (int)canBusInfo.BusID;
            _baudRate = canBusInfo.BaudRate;
        }

        #region Connection

        /// <summary>
        /// Opens the channel, sets the bit rate, goes bus on and starts the receive thread. True
        /// at once when already open.
        /// </summary>
        public override bool Connect(int timeout)
        {
            if (!base.Connect(timeout)) return false;
            if (_handle >= 0) return true;

            int bitrate;
            if (!TryGetBitrateConstant(_baudRate, out bitrate)) return false;

            Canlib.canInitializeLibrary();
            int handle = Canlib.canOpenChannel(_channel, Canlib.canOPEN_ACCEPT_VIRTUAL);
            if (handle < 0) return false;

            if (Canlib.canSetBusParams(handle, bitrate, 0, 0, 0, 0, 0) != Canlib.canStatus.canOK
                || Canlib.canBusOn(handle) != Canlib.canStatus.canOK)
            {
                Canlib.canClose(handle);
                return false;
            }

            _handle = handle;
            _stop = false;
            _receiveThread = new Thread(ReceiveLoop);
            _receiveThread.IsBackground = true;
            _receiveThread.Name = "Kvaser CAN receive";
            _receiveThread.Start();
            return true;
        }

        /// <summary>
        /// Stops the receive thread, goes bus off and closes the channel.
        /// </summary>
        public override void Disconnect()
        {
            if (_handle < 0) return;

            _stop = true;
            if (_receiveThread != null)
                _receiveThread.Join();
            _receiveThread = null;

            Canlib.canBusOff(_handle);
            Canlib.canClose(_handle);
            _handle = -1;
            base.Disconnect();
        }

        /// <summary>
        /// Drives on the same board channel share the bus.
        /// </summary>
        public override string GetBusKey()
        {
            return string.Format("Kvaser{0}", _channel);
        }

        /// <summary>
        /// The bit rate text as typed: kbit/s as a number ("500"), with a K or M suffix ("500K",
        /// "1M"), or bit/s when the number is above 10000 ("500000"), as decided here. Only the
        /// board's standard rates are accepted.
        /// </summary>
        private static bool TryGetBitrateConstant(string text, out int bitrate)
        {
            bitrate = 0;
            if (string.IsNullOrEmpty(text)) return false;

            string t = text.Trim().ToUpperInvariant();
            int multiplier = 1;
            if (t.EndsWith("M"))
            {
                multiplier = 1000;
                t = t.Substring(0, t.Length - 1);
            }
            else if (t.EndsWith("K"))
            {
                t = t.Substring(0, t.Length - 1);
            }

            int kbit;
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out kbit)) return false;
            kbit *= multiplier;
            if (kbit > 10000) kbit /= 1000;

            switch (kbit)
            {
                case 1000: bitrate = Canlib.canBITRATE_1M; return true;
                case 500: bitrate = Canlib.canBITRATE_500K; return true;
                case 250: bitrate = Canlib.canBITRATE_250K; return true;
                case 125: bitrate = Canlib.canBITRATE_125K; return true;
                case 100: bitrate = Canlib.canBITRATE_100K; return true;
                case 83: bitrate = Canlib.canBITRATE_83K; return true;
                case 62: bitrate = Canlib.canBITRATE_62K; return true;
                case 50: bitrate = Canlib.canBITRATE_50K; return true;
                case 10: bitrate = Canlib.canBITRATE_10K; return true;
                default: return false;
            }
        }

        #endregion

        #region Transmit / receive

        /// <summary>
        /// Writes the frame as a standard (11-bit) frame.
        /// </summary>
        public override bool VirtualTransmit(CANFrame cObj)
        {
            if (cObj == null || _handle < 0) return false;

            lock (_writeLock)
            {
                return Canlib.canWrite(_handle, cObj.CobID, cObj.FrameData, cObj.Length, Canlib.canMSG_STD) == Canlib.canStatus.canOK;
            }
        }

        private void ReceiveLoop()
        {
            byte[] data = new byte[CANFrame.MAX_DATA_LENGTH];
            while (!_stop)
            {
                int id, dlc, flags;
                long time;
                Canlib.canStatus status = Canlib.canReadWait(_handle, out id, data, out dlc, out flags, out time, READ_POLL_MS);
                if (status != Canlib.canStatus.canOK) continue;
                if ((flags & Canlib.canMSG_ERROR_FRAME) != 0) continue;

                ReceiveProcessing(id, data, dlc);
            }
        }

        /// <summary>
        /// Stores a received frame in its node's buffer for its function code and sets the
        /// buffer's event. Frames without a buffer (NMT, heartbeat, requests of
        /// other masters) are dropped.
        /// </summary>
        private void ReceiveProcessing(int cobID, byte[] data, int dataLength)
        {
            CANFunctionCode func = CANFrame.CobIDToFunctionCode(cobID);
            UInt16 id = CANFrame.CobIDToNodeID(cobID);
            switch (func)
            {
                case CANFunctionCode.SYNC:
                case CANFunctionCode.PDO1_tx:
                case CANFunctionCode.PDO2_tx:
                case CANFunctionCode.PDO3_tx:
                case CANFunctionCode.PDO4_tx:
                case CANFunctionCode.SDO_tx:
                    break;
                default:
                    return;
            }

            CANNodeData canData = this[id];
            CANFrame stored = canData.GetFrame(func);
            lock (stored)
            {
                stored.InitializeFrame(func, id, data, (UInt16)Math.Min(Math.Max(dataLength, 0), CANFrame.MAX_DATA_LENGTH));
            }
            AutoResetEvent ev = canData.GetEvent(func);
            if (ev != null) ev.Set();
        }

        #endregion
    }
}
