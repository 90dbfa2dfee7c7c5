using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using DraleLix.Drive.EASComponents.Recording;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Helper class to initialize and control communication between Host and Slave
    /// This class should be used to open/close communication
    /// It has the basic read/write function (using strings)
    /// </summary>
    internal abstract class IPCom : IComType, IDisposable
    {
        /// <summary>
        /// Set only through Connect and Disconnect; subclasses may read it.
        /// </summary>
        protected bool _connected;
        protected abstract bool SocketConnet(IPAddress addr, IPAddress localAddr, ushort port);
        protected abstract void InternalDisconnect();
        protected abstract bool WriteBinData(byte[] data, out string error, int timeout);
        protected abstract string ActuallyRead(int timeout);
        protected abstract byte[] ActuallyReadBinary(int timeout);
        /// <summary>
        /// Ethernet/Serial stopWatch to enable timeout while reading response
        /// </summary>
        protected Stopwatch _stopwatch = new Stopwatch();
     
        /// <summary>
        /// Constructor
        /// </summary>
        internal IPCom()
        {
            // Starts disconnected; Connect refuses to open a second time while this is true.
            Connected = false;
        }

        /// <summary>
        /// Clear the socket buffer (receive buffer)
        /// </summary>
        protected abstract void ClearSocketBuffer();

        #region Write/Read string
        /// <summary>
        /// write command (a string) to the drive using default serial port
        /// output is an error string
        /// a successful write results an error string which is empty
        /// </summary>
        /// <param name="strCommand">The command to write to drive as a string</param>
        /// <param name="error">if there is an error it will put the error string in this param</param>
        /// <param name="timeout">wait for response TimeOut</param>
        private bool WriteComString(string str, out string error, int timeout)
        {
            // Empty or null input returns false without writing anything.
            if (string.IsNullOrEmpty(str))
            {
                error = "Input is empty";
                return false;
            }
            char[] ch = str.ToCharArray();
            // One extra byte for the terminator: "AB" goes out as 3 bytes, 65, 66, 13.
            byte[] ba = new byte[ch.Length + 1];
            int i;
            for (i = 0; i < ch.Length; i++)
            {
                ba[i] = (byte)ch[i];
            }
            ba[i] = 13;
            return WriteBinData(ba, out error, timeout);
        }

        /// <summary>
        /// read a drive response as a string of at least 2 byte
        /// </summary>
        /// <param name="str">The response string</param>
        /// <param name="timeout">wait for response TimeOut</param>
        private int ReadComString(out string str, int timeout)
        {
            _stopwatch.Start();
            bool stop = false;
            bool finishReadingBuffer = false;
            // Only the first read waits the whole timeout; later polls wait 100 ms while the
            // stopwatch keeps the total limit.
            int t = timeout;
            str = string.Empty;
            while (!stop)
            {
                str += ActuallyRead(t);
                //check if we can stop from now on
                if (!string.IsNullOrEmpty(str) && str.Contains(';'))
                {
                    //remove from start + new line
                    str = str.Substring(0, str.IndexOf(';') + 1);
                    stop = true;
                    finishReadingBuffer = true;
                }
                else if (_stopwatch.ElapsedMilliseconds >= timeout)
                {
                    stop = true;
                    // if we haven't finish reading the buffer then read remaining input on buffer  
                    if (!finishReadingBuffer)
                    {
                        // One last 100 ms read after the deadline, so a reply arriving right at
                        // the limit is still caught; the total wait can go past timeout by up to
                        // that much.
                        str += ActuallyRead(100);
                        if (!string.IsNullOrEmpty(str) && str.Contains(';'))
                        {
                            //remove from start + new line
                            str = str.Substring(0, str.IndexOf(';') + 1);
                            finishReadingBuffer = true;
                        }
                    }
                }
                else
                {
                    t = 100;
                }
            }
            // Reset stops the stopwatch and zeroes it for the next read.
            _stopwatch.Reset();
            return str.Length;
        }
        #endregion

        #region Write/Read Binary
        /// <summary>
        /// Read a drive response as binary
        /// </summary>
        /// The function will return only the response with size = sizeToRead parameter 
        /// If the buffer has more data this data will be only read after opening a new communication channel (for tcp, closing old socket and creating a new one) 
        /// <param name="result">Result byte array</param>
        /// <param name="size">The size of the response to read</param>
        /// <param name="timeOut">wait for response timeout</param>
        private int ReadComBinary(out byte[] result, uint size, int timeout)
        {
            
            _stopwatch.Start();
            byte[] buffer;
            bool stop = false;
            bool finishReadingBuffer = false;
            int t = timeout;
            // On timeout result stays empty unless the last read fills it, so callers check the
            // returned length against size.
            result = new byte[0];
            List<byte> dataList = new List<byte>();
            while (!stop)
            {
                buffer = ActuallyReadBinary(t);
                if (buffer != null)
                {
                    // Concat plus ToList copies the whole list on each chunk, so a large reply
                    // costs time that grows with the square of its size.
                    dataList = dataList.Concat(buffer).ToList();
                }
                //if dataList.Count > size we should take only size items and continue as usual
                if (dataList.Count >= size)
                {
                    // With size 0 this returns at once with an empty array after a single read.
                    result = dataList.Take((int)size).ToArray();
                    //after reading the wanted data which is the minimum size
                    //we don't want to read from buffer. We have what we want actually    
                    stop = true;
                    finishReadingBuffer = true;
                }
                else if (_stopwatch.ElapsedMilliseconds >= timeout)
                {
                    stop = true;
                    if (!finishReadingBuffer)
                    {
                        buffer = ActuallyReadBinary(100);
                        if (buffer != null)
                        {
                            dataList = dataList.Concat(buffer).ToList();
                        }
                        //if dataList.Count > size we should take only size items and continue as usual
                        if (dataList.Count >= size)
                        {
                            result = dataList.Take((int)size).ToArray();
                            finishReadingBuffer = true;
                        }
                    }
                }
                else
                {
                    t = 100;
                }
            }
            _stopwatch.Reset();            
            return result.Length;
        }

        /// <summary>
        /// Read a data received from drive using binary command in serial or teminal mode.
        /// Unlink ReadComBinary this method will know to read the data and headers
        /// </summary>
        /// The function will return only the response with size = sizeToRead parameter 
        /// If the buffer has more data this data will be only read after opening a new communication channel (for tcp, closing old socket and creating a new one) 
        /// <param name="result">Result byte array</param>
        /// <param name="sizeHeadersToRead">the size of the header data to read</param>
        /// <param name="timeOut">wait for response timeout</param>
        /// <param name="echoSize">the command size that was send before read</param>
        private bool ReadComBinaryBH(out byte[] result, int timeout, int sizeHeaders, int echoSize)
        {
            // Until the header is parsed the target is just sizeHeaders, so a reply no longer than
            // its header ends the read.
            int sizeData = sizeHeaders;
            _stopwatch.Start();
            byte[] buffer; //byte to read
            bool stop = false;
            bool finishReadingBuffer = false;
            int t = timeout;
            result = new byte[0];
            List<byte> dataList = new List<byte>();
            while (!stop)
            {
                buffer = ActuallyReadBinary(t);
                if (buffer != null)
                {
                    dataList = dataList.Concat(buffer).ToList();
                }
                //we should have more data from device
                if (dataList.Count >= sizeHeaders)
                {
                    var info = GetHeaders(dataList.Skip(echoSize).ToList());
                    // Total = items × item size + header size; for example 100 items of 4 bytes
                    // with a 20-byte header give 420 bytes.
                    sizeData = info.dataLength * info.itemSize + sizeHeaders;
                }
                //read all byte we have
                if (dataList.Count >= sizeData)
                {
                    result = dataList.Take(sizeData).ToArray();
                    //after reading the wanted data which is the minimum size
                    //we don't want to read from buffer. We have what we want actually    
                    stop = true;
                    finishReadingBuffer = true;
                }
                else if (_stopwatch.ElapsedMilliseconds >= timeout)
                {
                    stop = true;
                    if (!finishReadingBuffer)
                    {
                        buffer = ActuallyReadBinary(100);
                        if (buffer != null)
                        {
                            dataList = dataList.Concat(buffer).ToList();
                        }
                        //if dataList.Count > size we should take only size items and continue as usual
                        if (dataList.Count >= sizeData)
                        {
                            result = dataList.Take(sizeData).ToArray();
                            finishReadingBuffer = true;
                        }
                    }
                }
                else
                {
                    t = 100;
                }
            }
            _stopwatch.Reset();            
            // False when the full reply did not arrive in time; result may be empty or cut short
            // then.
            if (result.Length == sizeData)
                return true;
            else
                return false;
        }

        /// <summary>
        /// extract the binary header- this header is in every response in binary format
        /// </summary>
        private BH_HEAD GetHeaders(List<byte> data)
        {
            BH_HEAD headers;
            headers.varType = data[0];
            headers.itemSize = data[1];
            byte[] bytes = new byte[4];
            int counter1 = 2;
            int counter2 = 0;
            while (counter1 < 6)
            {
                bytes[counter2] = data[counter1];
                counter1++;
                counter2++;
            }
            // A negative or huge count makes the expected size negative or overflow, and the read
            // then ends as soon as the header check passes.
            headers.dataLength = BitConverter.ToInt32(bytes, 0);
            bytes = new byte[2];
            counter1 = 6;
            counter2 = 0;
            while (counter1 < 8)
            {
                bytes[counter2] = data[counter1];
                counter1++;
                counter2++;
            }
            headers.timeMultiplier = BitConverter.ToInt16(bytes, 0);
            bytes = new byte[4];
            counter1 = 8;
            counter2 = 0;
            while (counter1 < 12)
            {
                bytes[counter2] = data[counter1];
                counter1++;
                counter2++;
            }
            headers.fFactor = BitConverter.ToSingle(bytes, 0);
            return headers;
        }       
        #endregion

        #region IComType Members
        /// <summary>  
        /// check if host is connected to drive        
        /// </summary> 
        public bool Connected 
        {            
            get
            {
                return _connected;
            }
            private set
            {
                _connected = value;
            }
        }

        /// <summary>
        /// Disconnect the communication to the drive
        /// calls the base connection to disconnect
        /// </summary>
        public void Disconnect()
        {
            // Marked disconnected before the socket is closed, so even if closing fails a later
            // Connect is allowed.
            Connected = false;
            try
            {
                // Errors while closing are swallowed; Disconnect and Dispose never throw.
                InternalDisconnect();
            }
            catch
            {
            }
        }

        /// <summary>  
        /// connect to the drive
        /// </summary> 
        /// <param name="comInfo">Connection information via IPCommInfo</param>  
        /// <param name="errorObj">is passed in if there's an internal lib error</param> 
        /// <returns>status of connection</returns>  
        public bool Connect(IDriveCommunicationInfo comInfo, out IDriveErrorObject errorObj)
        {
            // check for null value
            if (comInfo == null)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ClassParameterNulll, "CommunicationInfo is null");                
                return false;
            }

            if (comInfo.IPCommInfo == null)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ClassParameterNulll, "CommunicationInfo.IPCommInfo is null");
                return false;
            }

            //check if connection is already opened
            if (Connected)
            {
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ConnectionError, "Device already connected");  
                return false;
            }

            // connect
            if (!SocketConnet(comInfo.IPCommInfo.Address, comInfo.IPCommInfo.HostAddress, comInfo.IPCommInfo.Port))
            {
                //if bad connection occures return error
                errorObj = DriveErrorObject.CreateDriveLibraryErrorObject((int)LibraryErrorCodes.ConnectionError, string.Format("Destination unreachable"));
                return false;
            }
            //if connection had no exception set connected to true and return success
            errorObj = null;
            Connected = true;
            return Connected;
        }

        /// <summary>  
        /// send command as string via drive connection
        /// </summary>  
        /// <param name="command">command to send</param> 
        /// <param name="response">response from drive</param> 
        /// <param name="timeout">Wait For Response Time Out</param> 
        public void SendCommand(string command, out string response, int timeout)
        {
            // When not connected the call returns quietly with an empty response and sends
            // nothing.
            response = string.Empty;
            if (!Connected)
            {
                return;
            }
            string error;
            if (WriteComString(command, out error, timeout))
            {
                ReadComString(out response, timeout);
            }
            else
            {
                // A failed write throws, while a read timeout just leaves a partial or empty
                // response.
                throw new Exception(error);
            }
        }
        
        /// <summary>  
        /// send command as binary via drive connection
        /// </summary>  
        /// <param name="command">command to send</param> 
        /// <param name="response">response from drive</param> 
        /// <param name="timeout">Wait For Response Time Out</param> 
        public bool SendBinary(byte[] data, int timeOut, out string response)
        {         
            // On a failed write, response holds the error text from WriteBinData instead of a
            // reply.
            if (WriteBinData(data, out response, timeOut))
            {               
                // The reply to binary data is read as ';'-ended text.
                if (ReadComString(out response, timeOut) > 0)
                {
                    return true;
                }
                else
                {
                    response = string.Empty;
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>  
        /// Read bytes from drive via drive connection
        /// </summary>  
        /// <param name="command">command to send</param> 
        /// <param name="SizeToRead">byte size to read</param> 
        /// <param name="TimeOut">Wait For Response Time Out</param> 
        /// <param name="Data">response as the bytes</param> 
        public bool ReadBinary(string command, uint SizeToRead, int TimeOut, out byte[] Data)
        {
            string error;         
            if (!WriteComString(command, out error, TimeOut))
            {
                Data = null;
                return false;
            }
            else
            {                
                ReadComBinary(out Data, SizeToRead, TimeOut);             
                // True only when exactly SizeToRead bytes came back; shorter replies give false
                // and a short array.
                return (Data.Length == SizeToRead);
            }          
        }

        /// <summary>  
        /// Read bytes from drive with headers (bh) via drive connection
        /// When using this method you don't need to set the size to read
        /// </summary> 
        /// <param name="command">command to send</param> 
        /// <param name="sizeHeadersToRead">byte size headers to read</param> 
        /// <param name="timeout">Wait For Response Time Out</param> 
        /// <param name="data">response as the bytes</param> 
        public bool ReadBinaryBH(string command, uint sizeHeadersToRead, int timeOut, out byte[] data)
        {
            string error;
            if (!WriteComString(command, out error, timeOut))
            {
                data = null;
                return false;
            }
            else
            {                
                // Echo size is the command length plus the carriage return that WriteComString
                // adds, so the header is found after the echoed command.
                return ReadComBinaryBH(out data, timeOut, (int)sizeHeadersToRead, command.Length+1);               
            }
        }
        #endregion

        /// <summary>
        /// Dispose for using statement
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }       
    }
}
