/*
 * Serial-port transport for drive links. Connect checks the info and opens a SerialPort with fixed
 * framing and strict ASCII encoding. SendCommand and SendBinary write a frame and read text up to
 * ';', ReadBinary and ReadBinaryBH gather raw bytes until a fixed or header-given count arrives,
 * and SendSimpliqRecords maps a one-byte reply to an ack. When opening or sending fails, devcon
 * restarts matching USB devices and the port is reopened. The call order is Connect, then I/O,
 * then Disconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Linq;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Recording;
using System.Globalization;

namespace DraleLix.Drive.EASComponents
{
    internal class USBCom : IComType, IDisposable
    {
        #region Private Members
        /// <summary>
        /// Created in CreateCommunication and set to null by Disconnect, so any I/O call before
        /// Connect or after Disconnect meets a null port.
        /// </summary>
        private SerialPort _port;
        /// <summary>
        /// True after a successful open or reopen and false after Disconnect; Connect refuses to
        /// run while it is true.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Lets only one devcon process run at a time for this instance.
        /// </summary>
        private object _devconLockObj;
        /// <summary>
        /// Holds the last SerialErrorReceived event data, replaced on every event.
        /// </summary>
        private SerialErrorReceivedEventArgs _serialError;
        #endregion

        #region Properties
        public bool Connected { get { return _connected; } private set { _connected = value; } }

        #endregion

        #region Methods
        #region Private Methods
        /// <summary>
        /// Starts devcon with the given arguments, no shell and no window, and polls HasExited
        /// every 50 ms. After more than 400 polls, about 20 seconds, the process is killed. A
        /// failed start or any exception is swallowed, so callers get no sign of failure.
        /// </summary>
        private void CallDevcon(string devconPath, string args)
        {
            try
            {
                lock (_devconLockObj)
                {
                    using (var devconProcess = new Process())
                    {
                        devconProcess.StartInfo = new ProcessStartInfo(devconPath, args);
                        devconProcess.StartInfo.UseShellExecute = false;
                        devconProcess.StartInfo.CreateNoWindow = true;
                        if (devconProcess.Start())
                        {
                            int waits = 0;
                            while (!devconProcess.HasExited)
                            {
                                if (waits > 400)
                                {
                                    devconProcess.Kill();
                                    break;
                                }
                                waits++;
                                Thread.Sleep(50);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries _port.Open up to three times, pausing 1 second after each failure. After a
        /// successful open it waits one more second, then sets Connected and returns true; three
        /// failed opens give false.
        /// </summary>
        private bool ReOpenSerialCommDevEx()
        {
            int retry = 3;
            while (retry > 0)
            {
                try
                {
                    _port.Open();
                }
                catch
                {
                    if (retry == 0)
                    {
                        return false;
                    }
                    Thread.Sleep(1000);
                    retry--;
                    continue;
                }
                Thread.Sleep(1000);
                Connected = true;
                return true;
            }
            return false;
        }

        void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            _serialError = e;
        }

        /// <summary>
        /// Each char is sent as its low byte with 13 (carriage return) appended, so "MO" becomes
        /// {77, 79, 13}.
        /// </summary>
        private byte[] ConvertToCommandFormat(string command)
        {
            var charArr = command.ToCharArray();

            var retVal = new byte[charArr.Length + 1];

            int cnt = 0;
            for (; cnt < charArr.Length; cnt++)
            {
                retVal[cnt] = (byte)charArr[cnt];
            }
            retVal[cnt] = 13;
            return retVal;
        }

        /// <summary>
        /// Clears stale input, writes the frame and reads up to the first ';'. The ';' is added
        /// back because ReadTo drops it, so the reply "1;" stays "1;". resp stays null if an
        /// exception escapes.
        /// </summary>
        private void InternalSendCommand(byte[] cmd, out string resp, int timeout)
        {
            _port.DiscardInBuffer();
            resp = null;
            _port.Write(cmd, 0, cmd.Length);
            _port.ReadTimeout = timeout;
            try
            {
                resp = _port.ReadTo(";") + ";";
            }
            catch (TimeoutException ex)
            {
                // On timeout, one more read of whatever is buffered: the text up to its first ';'
                // is taken as the reply, and otherwise the TimeoutException is rethrown.
                _port.ReadTimeout = 100;
                string otherRead = _port.ReadExisting();

                if (!string.IsNullOrWhiteSpace(otherRead) && otherRead.Contains(';'))
                {
                    resp = otherRead.Substring(0, otherRead.IndexOf(';')) + ';';
                }
                else throw ex;
            }
            // Case when ASCII encoding is default one and the special char is read from the response program command.
            catch (DecoderFallbackException ex)
            {
                // The port's decoder throws on non-ASCII bytes, so the buffer is read again with
                // plain ASCII and the original encoding is put back. The reply is then patched
                // with the first unknown byte from the exception. If the text has no ';', or no
                // '?' past index 0, a TimeoutException is thrown instead.
                _port.ReadTimeout = 100;
                var encodingtemp = _port.Encoding;
                _port.Encoding = Encoding.ASCII;
                string otherRead = _port.ReadExisting();
                _port.Encoding = encodingtemp;
                if (!string.IsNullOrWhiteSpace(otherRead) && otherRead.Contains(';'))
                {
                    resp = otherRead.Substring(0, otherRead.IndexOf(';')) + ';';
                    //try to insert the special char as instead of '?'
                    int specKeyIndx = 0;
                    if ((specKeyIndx = resp.LastIndexOf('?')) != -1 && specKeyIndx > 0)
                    {
                        resp = resp.Remove(specKeyIndx - 1, 1);
                        resp = resp.Insert(specKeyIndx - 1, ((char)ex.BytesUnknown[0]).ToString(CultureInfo.InvariantCulture));
                    }
                    else throw new TimeoutException();
                }
                else
                {
                    throw new TimeoutException();
                }
            }
        }

        /// <summary>
        /// A port name without a COM prefix gets one, so "3" becomes "COM3" while "com3" is kept; a
        /// baud rate of 0 becomes 19200. Stop bits and data bits are fixed and timeouts start at
        /// 100 ms. The us-ascii encoding with exception fallbacks makes non-ASCII data throw on
        /// read or write.
        /// </summary>
        private bool CreateCommunication(string port, uint baudrate, System.IO.Ports.Parity parity, out IDriveErrorObject errorObj)
        {
            string comPort = port;

            if (!comPort.ToUpper().StartsWith("COM")) comPort = "COM" + comPort;

            _port = new SerialPort(comPort)
            {
                BaudRate = baudrate == 0 ? 19200 : (int)baudrate,
                Parity = parity,
                StopBits = System.IO.Ports.StopBits.One,
                WriteBufferSize = 1024,
                ReadBufferSize = 1024,
                NewLine = ";",
                DataBits = 8,
                Handshake = System.IO.Ports.Handshake.None,
                ReadTimeout = 100
                ,
                WriteTimeout = 100
                ,
                Encoding = Encoding.GetEncoding("us-ascii", new EncoderExceptionFallback(), new DecoderExceptionFallback())
            };

            // The handler is attached before opening; Disconnect detaches it.
            _port.ErrorReceived += new SerialErrorReceivedEventHandler(_port_ErrorReceived);
            try
            {
                // An IOException triggers a devcon restart of two device ID patterns and then up
                // to three reopen tries; if those fail, the error carries the original IOException
                // message. Any other exception fails at once with no restart.
                _port.Open();
            }
            catch (IOException ex)
            {
                // The device may be in stuck mode - try to restart it
                CallDevcon(DevconResourcesHelper.GetRelevatDevconPath(), "restart *VID_03EB*Pid_6119* > \"C:\\Gallerex_restart.txt\"");
                CallDevcon(DevconResourcesHelper.GetRelevatDevconPath(), "restart *VID_2238* > \"C:\\Gallerex_restart.txt\"");
                if (!ReOpenSerialCommDevEx())
                {
                    //Error in connection
                    errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ERR_CommFailedOpenComm, ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ERR_CommFailedOpenComm, ex.Message);
                return false;
            }

            errorObj = null;
            Connected = true;
            return true;
        }

        /// <summary>
        /// Collects bytes until at least size have arrived or the stopwatch passes timeout. The
        /// first read may wait the full timeout, later reads 100 ms each, and one last 100 ms read
        /// is made at the deadline. Surplus bytes are dropped, so the result is exactly size bytes
        /// or empty: for size 10 and reads of 6 then 5, the first 10 are kept.
        /// </summary>
        private int ReadComBinary(out byte[] result, uint size, int timeout)
        {
            _stopwatch.Start();
            bool stop = false;
            bool isfinish = false;
            int currTimeout = timeout;
            result = new byte[0];
            var res = new List<byte>();
            while (!stop)
            {
                byte[] tempres = ActuallyReadBinary(currTimeout, size);

                if (tempres != null)
                {
                    res = res.Concat(tempres).ToList();
                }
                if (res.Count >= size)
                {
                    result = res.Take((int)size).ToArray();
                    stop = true;
                    isfinish = true;
                }
                else
                {
                    // The deadline is checked against the original timeout, not the shorter
                    // per-read value.
                    if (_stopwatch.ElapsedMilliseconds >= timeout)
                    {
                        stop = true;
                        if (!isfinish)
                        {
                            tempres = ActuallyReadBinary(100, size);
                            if (tempres != null)
                            {
                                res = res.Concat(tempres).ToList();
                            }
                            if (res.Count >= size)
                            {
                                result = res.Take((int)size).ToArray();
                                isfinish = true;
                            }
                        }
                    }
                    else
                    {
                        currTimeout = 100;
                    }
                }
            }
            _stopwatch.Reset();
            return result.Length;
        }

        /// <summary>
        /// Like ReadComBinary, but the target count comes from the data. Until sizeHeaders bytes
        /// arrive it aims for sizeHeaders; after that it parses the header starting echoSize bytes
        /// in and aims for dataLength * itemSize + sizeHeaders. Example: echo 3, sizeHeaders 15 and
        /// a header giving 100 items of 2 bytes make 215. GetHeaders reads 12 bytes after the echo,
        /// so sizeHeaders below echoSize + 12 makes it throw.
        /// </summary>
        private bool ReadComBinaryBH(out byte[] result, int timeout, int sizeHeaders, int echoSize)
        {
            int sizeData = sizeHeaders;
            _stopwatch.Start();
            bool stop = false;
            bool isfinish = false;
            int currTimeout = timeout;
            result = new byte[0];
            var res = new List<byte>();
            while (!stop)
            {
                var tempres = ActuallyReadBinary(currTimeout, (uint)sizeData);
                if (tempres != null)
                {
                    res = res.Concat(tempres).ToList();
                }
                if (res.Count >= sizeHeaders)
                {
                    var headers = GetHeaders(res.Skip(echoSize).ToList());
                    sizeData = (headers.dataLength) * (headers.itemSize) + sizeHeaders;
                }
                if (res.Count >= sizeData)
                {
                    result = res.Take(sizeData).ToArray();
                    stop = true;
                    isfinish = true;
                }
                else
                {
                    if (_stopwatch.ElapsedMilliseconds >= timeout)
                    {
                        stop = true;
                        if (!isfinish)
                        {
                            tempres = ActuallyReadBinary(100, (uint)sizeData);
                            if (tempres != null)
                            {
                                res = res.Concat(tempres).ToList();
                            }
                            if (res.Count >= sizeData)
                            {
                                result = res.Take(sizeData).ToArray();
                                isfinish = true;
                            }
                        }
                    }
                    else
                    {
                        currTimeout = 100;
                    }
                }
            }
            _stopwatch.Reset();
            // True only when the returned array has exactly the header-derived size.
            return result.Length == sizeData;
        }

        /// <summary>
        /// Layout after the echo: byte 0 is varType, byte 1 itemSize, bytes 2-5 dataLength as
        /// Int32, bytes 6-7 timeMultiplier as Int16, and bytes 8-11 fFactor as Single. All are
        /// decoded by BitConverter in the machine's byte order, and fewer than 12 bytes throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private BH_HEAD GetHeaders(List<byte> data)
        {
            BH_HEAD bh;
            bh.varType = data[0];
            bh.itemSize = data[1];

            byte[] temp = new byte[4];
            for (int i = 2, j = 0; i < 6; i++, j++)
            {
                temp[j] = data[i];
            }
            bh.dataLength = BitConverter.ToInt32(temp, 0);

            temp = new byte[2];
            for (int i = 6, j = 0; i < 8; i++, j++)
            {
                temp[j] = data[i];
            }
            bh.timeMultiplier = BitConverter.ToInt16(temp, 0);

            temp = new byte[4];
            for (int i = 8, j = 0; i < 12; i++, j++)
            {
                temp[j] = data[i];
            }
            bh.fFactor = BitConverter.ToSingle(temp, 0);

            return bh;
        }

        /// <summary>
        /// Makes one Read call with the given timeout and may return fewer bytes than asked. Any
        /// exception, a timeout included, gives null, which callers treat as no data.
        /// </summary>
        private byte[] ActuallyReadBinary(int timeout, uint maxSizeToRead)
        {
            byte[] buffer = new byte[maxSizeToRead];

            _port.ReadTimeout = timeout;
            try
            {
                var count = _port.Read(buffer, 0, buffer.Length);

                return buffer.Take(count).ToArray();
            }
            catch
            {
            }
            return null;
        }
        #endregion

        #region Public Methods
        internal USBCom()
        {
            _connected = false;
            _devconLockObj = new object();
        }
        /// <summary>
        /// Marks the object disconnected first. Errors from detaching or closing are swallowed,
        /// including a null _port on a second call, so repeated calls are harmless.
        /// </summary>
        public void Disconnect()
        {
            _connected = false;
            try
            {
                _port.ErrorReceived -= new SerialErrorReceivedEventHandler(_port_ErrorReceived);
                _port.Close();
            }
            catch { }
            _port = null;
        }

        /// <summary>
        /// Checks in order for an existing connection, null info and null serial settings. Only
        /// then does it open the port from the port name, baud rate and parity.
        /// </summary>
        public bool Connect(IDriveCommunicationInfo comInfo, out IDriveErrorObject errorObj)
        {
            if (_connected)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ERR_CommFailedOpenComm, "Device already connected");
                return false;
            }

            if (comInfo == null)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ERR_CommInvalidSocketParam, "CommunicationInfo is null");
                return false;
            }

            if (comInfo.SerialCommInfo == null)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ERR_CommInvalidSocketParam, "CommunicationInfo.SerialCommInfo is null");
                return false;
            }
            return CreateCommunication(comInfo.SerialCommInfo.ComPort, comInfo.SerialCommInfo.Baudrate, comInfo.SerialCommInfo.Parity, out errorObj);
        }

        /// <summary>
        /// On InvalidOperationException the devices are restarted, the port is opened again and the
        /// send is tried once more. Exceptions from that second try reach the caller.
        /// </summary>
        public void SendCommand(string command, out string response, int timeout)
        {
            // Only InvalidOperationException leads to the restart; a TimeoutException from the
            // first try goes straight to the caller.
            byte[] cmd = ConvertToCommandFormat(command);
            bool _retry = false;
            try
            {
                InternalSendCommand(cmd, out response, timeout);
            }
            catch (InvalidOperationException)
            {
                // The device may be in stuck mode - try to restart it
                CallDevcon(DevconResourcesHelper.GetRelevatDevconPath(), "restart *VID_03EB*Pid_6119* >");
                CallDevcon(DevconResourcesHelper.GetRelevatDevconPath(), "restart *VID_2238* >");
                ReOpenSerialCommDevEx();
                response = null;
                _retry = true;
            }
            if (_retry)
            {
                InternalSendCommand(cmd, out response, timeout);
            }
        }

        /// <summary>
        /// Sends the bytes as given, with no carriage return added, then reads a ';' reply. Any
        /// exception becomes false with a null response, and no devcon restart is tried.
        /// </summary>
        public bool SendBinary(byte[] data, int timeOut, out string response)
        {
            try
            {
                InternalSendCommand(data, out response, timeOut);
                return true;
            }
            catch (Exception)
            {
                response = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the command frame and gathers sizeToRead raw bytes with no echo skipped,
        /// returning true only when that exact count arrived.
        /// </summary>
        public bool ReadBinary(string command, uint sizeToRead, int timeOut, out byte[] Data)
        {
            byte[] sendBytes;
            _port.DiscardInBuffer();

            sendBytes = ConvertToCommandFormat(command);

            _port.Write(sendBytes, 0, sendBytes.Length);

            ReadComBinary(out Data, sizeToRead, timeOut);

            return Data.Length == sizeToRead;
        }

        public bool ReadBinaryBH(string command, uint sizeHeadersToRead, int timeOut, out byte[] data)
        {
            _port.DiscardInBuffer();

            byte[] sendBytes = ConvertToCommandFormat(command);

            _port.Write(sendBytes, 0, sendBytes.Length);

            // The echo length is the command plus its carriage return, the size of the frame just
            // written: "XY" gives 3.
            return ReadComBinaryBH(out data, timeOut, (int)sizeHeadersToRead, command.Length + 1);
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Writes the record through the strict ASCII encoding, so a non-ASCII char throws, then
        /// reads one reply byte, where no byte within timeout throws TimeoutException. Letters A to
        /// F map to ACK, NACK, Load_Fail, FLASH_ERR, Load_State and Load_Finish; any other byte
        /// maps to Load_Fail.
        /// </summary>
        internal void SendSimpliqRecords(string record, out SimpliqDownloadFirmwareAck ack, uint timeout)
        {
            _port.ReadTimeout = (int)timeout;
            _port.DiscardInBuffer();
            _port.Write(record);

            char read = (char)_port.ReadByte();
            switch (read)
            {
                case 'A':
                    ack = SimpliqDownloadFirmwareAck.ACK;
                    break;
                case 'B':
                    ack = SimpliqDownloadFirmwareAck.NACK;
                    break;
                case 'C':
                    ack = SimpliqDownloadFirmwareAck.Load_Fail;
                    break;
                case 'D':
                    ack = SimpliqDownloadFirmwareAck.FLASH_ERR;
                    break;
                case 'E':
                    ack = SimpliqDownloadFirmwareAck.Load_State;
                    break;
                case 'F':
                    ack = SimpliqDownloadFirmwareAck.Load_Finish;
                    break;
                default:
                    ack = SimpliqDownloadFirmwareAck.Load_Fail;
                    break;
            }
        }

        #endregion

        #endregion
        /// <summary>
        /// Shared by both binary readers, which start it and reset it on exit, so only one of them
        /// may run on an instance at a time.
        /// </summary>
        Stopwatch _stopwatch = new Stopwatch();
    }
}
