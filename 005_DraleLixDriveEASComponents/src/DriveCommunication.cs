/*
 * Provides the lock-serialized command layer between the library and a drive, on top of a
 * transport held in the protected comm field. Text commands go through SendCommand, which looks
 * for a drive error marker in the reply, maps it to a description from the personality model and
 * trims the command echo from the reply. SendCommandAnalizeError and SendCommandCheckErr turn
 * those exceptions into error objects or strings. Binary transfers pass straight to the transport,
 * and ReadBulkCommands combines a type query with a binary read to decode typed values. Product
 * info is loaded lazily, cleared on disconnect, and picks the upload or download worker attached
 * to each model the factory builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using DraleLix.Drive.EASComponents.Personality;
using DraleLix.Drive.EASComponents.ProductInfo;
using DraleLix.Drive.EASComponents.Recording;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
	/// <summary>
	/// Derived classes supply InitCommunication and the transport; everything else here is shared
	/// by every drive connection type.
	/// </summary>
	public abstract class DriveCommunication : IDriveCommunication, IUploadDownload
	{
		#region Fields

        /// <summary>
        /// IsConnected treats a null transport as disconnected. Connect, SendCommand, SendBinary,
        /// ReadBinary and ReadBulkCommands call it directly, so it must be assigned before any of
        /// them is used.
        /// </summary>
        protected IComType comm;
        /// <summary>
        /// Every exchange with the transport is made while holding this lock, so a command and its
        /// reply are never interleaved with another thread's traffic.
        /// </summary>
        protected object _syncObject = new object();

        #endregion

        #region Instance

        private IDriveCommunicationInfo _comInfo;
        private IDriveProductInfo _productInfo;

        public abstract bool InitCommunication(IDriveCommunicationInfo comInfo);

		public IDriveCommunicationInfo CommunicationInfo
		{
			get
			{
				return _comInfo;
			}
            // Connect reads this value, so it may only be replaced while no connection is open.
            set
            {
                if(IsConnected)
                {
                    throw new NotSupportedException("Cannot set communication info while connected to drive");
                }

                _comInfo = value;
            }
		}

        public IDriveProductInfo ProductInfo
        {
            // Loaded once, on first read, by handing this object to ProductinfoLoader; the load
            // errors are discarded. The cached value stays until Disconnect clears it or the
            // setter replaces it. A null result is not cached, so the next read tries again.
            get
            {
                if (_productInfo == null)
                {
                    ProductInfoLoadErrors pil_errors;
                    _productInfo = ProductinfoLoader.GetProductInfo(this, out pil_errors);
                }
                return _productInfo;
            }

            set
            {
                _productInfo = value;
            }
        }

		public bool IsConnected
		{
			// Null-safe, unlike the other members, so callers can test it before a transport
			// exists.
			get
			{
				if (comm == null) return false;
				return comm.Connected;
			}
		}

        /// <summary>
        /// Passes the current CommunicationInfo to the transport and returns its result and error
        /// object unchanged.
        /// </summary>
        public bool Connect(out IDriveErrorObject errorObj)
        {
            lock (_syncObject)
            {
                return comm.Connect(CommunicationInfo, out errorObj);
            }
        }

		/// <summary>
		/// Returns false when there was no open connection. Clearing the cached product info makes
		/// the next ProductInfo read reload it, so a reconnect to a different drive does not report
		/// the previous drive's data.
		/// </summary>
		public bool Disconnect()
        {
            lock (_syncObject)
            {
                if (comm == null || !IsConnected)
                {
                    return false;
                }

                comm.Disconnect();
                
                // Reset cached product info
                _productInfo = null;

                return true;
            }
        }

        /// <summary>
        /// Validates the command, sends it, and treats an empty reply as a timeout. It then
        /// searches the reply for a drive error and finally strips the echo. When the reply is
        /// longer than the command, the command length plus one character is dropped from the front
        /// and one character from the end. For example, command "PX" with a six-character reply "PX
        /// 15;" yields Substring(3, 2), which is "15".
        /// </summary>
        public virtual void SendCommand(string command, out string response, int timeout)
        {
            lock (_syncObject)
            {
                response = String.Empty;

                if(String.IsNullOrEmpty(command))
                {
                    DDLException.Throw(this, command, LibraryErrorCodes.EmptyCommand);
                    return;
                }
                // Checks comm directly rather than IsConnected, so a null transport is not
                // tolerated here.
                if (!comm.Connected)
                {
                    DDLException.Throw(this, command, LibraryErrorCodes.NoConnection);
                    return;
                }

                try
                {
                    comm.SendCommand(command, out response, timeout);
                }
                catch (TimeoutException)
                {
                    DDLException.Throw(this, command, LibraryErrorCodes.TimeoutError);
                    return;
                }
                catch (System.IO.IOException ex)
                {
                    DDLException.Throw(this, ex, command, String.Empty, -1, String.Empty, (int)LibraryErrorCodes.CommunicationException, ex.Message);
                    // Disconnect takes the same lock. Monitor locks are re-entrant on the owning
                    // thread, so this nested call does not deadlock, and it also clears the cached
                    // product info.
                    Disconnect();
                    return;
                }
                catch (Exception ex)
                {
                    DDLException.Throw(this, ex, command, String.Empty, -1, String.Empty, (int)LibraryErrorCodes.UnknownException, ex.Message);
                }

                // A transport that returns nothing without raising an exception is reported the
                // same way as an explicit timeout.
                if (String.IsNullOrEmpty(response))
                {
                    DDLException.Throw(this, command, LibraryErrorCodes.TimeoutError);
                    return;
                }

                // search for the error
                int errorStart = 0;
                // The drive error code is the character just before the last '?'. A reply no
                // longer than the command is taken to be the command itself echoed back, for
                // example when "XX?" was sent as a command, so it is not treated as an error.
                if ((errorStart = response.LastIndexOf('?')) != -1 && response.Length > command.Length) // errors should be ignored if the response is equal to command (someone sent XX? as a command)
                {
                    // ProceedError turns that single character into its numeric code as a decimal
                    // string. For example, a character with code 21 gives "21", which parses to
                    // drive error 21.
                    String errorPart = ProceedError(response.Substring(errorStart - 1, 1));
                    int driveErrCode = -1;
                    // an error !
                    if (Int32.TryParse(errorPart, out driveErrCode))
                    {
                        String driveErrDescription;
                        // Without a loaded personality model, or for a code the model does not
                        // list, the generic description is used instead.
                        if (PersonalityModel != null && PersonalityModel.Errors.ContainsKey(driveErrCode))
                        {
                            driveErrDescription = PersonalityModel.Errors[driveErrCode];
                        }
                        else
                        {
                            driveErrDescription = "Unknown Drive Error";
                        }

                        DDLException.Throw(this, null, command, response, driveErrCode, driveErrDescription, ErrorCodes.NO_ERROR, String.Empty);
                    }
                    else
                    {
                        // exception occurred
                        DDLException.Throw(this, null, command, response, -1, 12);
                    }
                }

                // if not, check if command length is exceeded
                if (response.Length > command.Length)
                {
                    // normalize the response (X\r\n$)
                    response = response.Substring(command.Length + 1, response.Length - (command.Length + 1 /* The Stop Before Command Size*/ + 1 /* The response size*/));
                }
            }
        }

		/// <summary>
		/// Wraps SendCommand so failures come back as a false result plus an error object instead
		/// of exceptions. A DDLException keeps its full detail. Any other exception becomes a
		/// library-level UnknownException entry with the drive code set to NO_ERROR.
		/// </summary>
		public bool SendCommandAnalizeError(string command, out string response, out IDriveErrorObject errorObj, int timeout)
		{
			response = String.Empty;
            
			try
			{
				// No lock is taken here because SendCommand takes it.
				SendCommand(command, out response, timeout);
			}
            catch (DDLException ex)
			{
				errorObj = new DriveErrorObject(ex);
				return false;
			}
            catch (Exception ex)
			{
                DriveErrorObject libraryError = new DriveErrorObject();
                libraryError.ErrorCode = ErrorCodes.NO_ERROR;
                libraryError.LibraryErrorCode = (int)LibraryErrorCodes.UnknownException;
                libraryError.LibraryErrorDescription = ex.Message;
                errorObj = libraryError;
                return false;
			}

			errorObj = null;
			return true;
		}

        /// <summary>
        /// Maps the transport's textual reply to a SendDataResponseCode through StringToResponse.
        /// When not connected it returns false without touching the transport and reports
        /// DOWNLOAD_RESPONSE_DATA_SEND.
        /// </summary>
        public bool SendBinary(byte[] Data, int TimeOut, out SendDataResponseCode response)
        {
            // This check is made before the lock is taken, so the connection state can change
            // before the send begins.
            if (!IsConnected)
            {
                response = SendDataResponseCode.DOWNLOAD_RESPONSE_DATA_SEND;
                return false;
            }

            string resp;
            lock (_syncObject)
            {
                bool ret = comm.SendBinary(Data, TimeOut, out resp);
                response = StringToResponse(resp);
                return ret;
            }
        }

        /// <summary>
        /// Passes the command, the expected byte count and the timeout straight to the transport
        /// under the lock. No connection check is made here.
        /// </summary>
        public bool ReadBinary(string command, uint SizeToRead, int TimeOut, out byte[] Data)
        {
            lock (_syncObject)
            {
                return comm.ReadBinary(command, SizeToRead, TimeOut, out Data);
            }
        }

        /// <summary>
        /// Same as ReadBinary, but forwards sizeHeaders to the transport's ReadBinaryBH unchanged.
        /// </summary>
        public bool ReadBinaryBH(string command, uint sizeHeaders, int timeOut, out byte[] data)
        {
            lock (_syncObject)
            {
                return comm.ReadBinaryBH(command, sizeHeaders, timeOut, out data);
            }
        }
        #endregion

		#region New commands

		/// <summary>
		/// Reduces SendCommandAnalizeError to a string: on failure, error holds the description
		/// chosen by GetRelevantDescription; on success it is null.
		/// </summary>
		public bool SendCommandCheckErr(string cmd, out string response, out string error, int timeout)
		{
			IDriveErrorObject errObj;
			if (!SendCommandAnalizeError(cmd, out response, out errObj, timeout))
			{
				error = (errObj as DriveErrorObject).GetRelevantDescription();
				return false;
			}
			error = null;
			return true;
		}

        /// <summary>
        /// Reads one bulk buffer in two steps. A text query, with the buffer offset by 20, returns
        /// one type code per character. A binary read, with the buffer offset by 10, returns the
        /// packed values. Results come back in the order the type codes listed them. The whole
        /// sequence runs under the lock, so no other command can slip in between the two steps.
        /// </summary>
        public bool ReadBulkCommands(BulkBufferNumber buffer, int timeout, out object[] results, out IDriveErrorObject errorObj)
        {
            lock (_syncObject)
            {
                if (!comm.Connected)
                {
                    results = null;
                    errorObj = DriveErrorObject.CreateDriveLibraryErrorObject(LibraryErrorCodes.NoConnection);
                    return false;
                }

                // This runs after the connection check, so a disconnected drive reports
                // NoConnection instead of throwing.
                if (this.ProductInfo.HardwareType != DriveHardwareType.Titan)
                {
                    throw new NotSupportedException();
                }

                // Read the types of the values
                Stack<Type> readAs = new Stack<Type>();
                string types_raw;
                if (!SendCommandAnalizeError(String.Format("WB[{0}]", buffer + 20), out types_raw, out errorObj, timeout))
                {
                    results = null;
                    return false;
                }

                // Each character is one type code; casting to byte keeps only its low 8 bits.
                foreach (char c in types_raw.ToCharArray())
                {
                    byte type = (byte)c;
                    switch (type)
                    {
                        case 0x01: // S8/U8
                            readAs.Push(typeof(byte));
                            break;

                        case 0x02: // S16
                            readAs.Push(typeof(short));
                            break;

                        case 0x03: // U16
                            readAs.Push(typeof(ushort));
                            break;

                        case 0x04: // S32
                            readAs.Push(typeof(int));
                            break;

                        case 0x05: // U32
                            readAs.Push(typeof(uint));
                            break;

                        case 0x06: // FLOAT
                            readAs.Push(typeof(float));
                            break;

                        case 0x07: // DOUBLE
                            readAs.Push(typeof(double));
                            break;

                        case 0x08: // S64/U64
                            readAs.Push(typeof(long));
                            break;

                        // A single unknown code rejects the whole reply, because the byte layout
                        // can no longer be worked out.
                        default:
                            results = null;
                            errorObj = DriveErrorObject.CreateDriveLibraryErrorObject(LibraryErrorCodes.ResponseFormatException);
                            return false;
                    }
                }

                // Enumeration order does not matter for the sum. For example, codes 0x02 then 0x06
                // give short (2) plus float (4), which is 6 bytes.
                int totalBuffSz = 0;
                foreach (Type t in readAs)
                {
                    totalBuffSz += Marshal.SizeOf(t);
                }

                string cmd = String.Format("WB[{0}]", buffer + 10);
                byte[] bulkBuffer;
                // The request adds the command length plus 3 to the data size. For a six-character
                // command and the 6 data bytes above, 15 bytes are requested.
                if (!ReadBinary(cmd, (uint)totalBuffSz + (uint)cmd.Length + 3, timeout, out bulkBuffer))
                {
                    results = null;
                    errorObj = DriveErrorObject.CreateDriveLibraryErrorObject(LibraryErrorCodes.TimeoutError);
                    return false;
                }

                List<object> retVal = new List<object>();
                try
                {
                    // The values are taken from the end of the received buffer, walking backward,
                    // so whatever precedes the data is skipped. The stack pops the last-declared
                    // type first, which matches this backward walk.
                    int pos = bulkBuffer.Count();
                    while (readAs.Count > 0)
                    {
                        Type t = readAs.Pop();
                        int size = Marshal.SizeOf(t);
                        pos -= size;
                        byte[] parsed = bulkBuffer.Skip(pos).Take(size).ToArray();
                        long converted = 0;
                        // Assemble the value from little-endian bytes
                        foreach (byte pc in parsed.Reverse())
                        {
                            // The bytes are reversed and then accumulated, so they are read as
                            // little-endian. For example, ushort bytes 0x34, 0x12 become 0x1234,
                            // which is 4660. Short bytes 0xFF, 0xFF accumulate to 65535 and are
                            // narrowed to -1.
                            converted <<= 8;
                            converted += pc;
                        }
                        // Inserting at index 0 puts the results back in the drive's declared type
                        // order. Floating types take the bits as they are; signed types are
                        // narrowed so a negative value keeps its sign.
                        retVal.Insert(0, t == typeof(float) ? BitConverter.ToSingle(parsed, 0) : t == typeof(double) ? BitConverter.ToDouble(parsed, 0)
                            : Convert.ChangeType(t == typeof(short) ? (short)converted : t == typeof(int) ? (int)converted : converted, t));
                    }
                }
                catch
                {
                    // Any failure while slicing or converting, such as a buffer shorter than the
                    // declared types, is reported as ResponseFormatException and no partial
                    // results are returned.
                    results = null;
                    errorObj = DriveErrorObject.CreateDriveLibraryErrorObject(LibraryErrorCodes.ResponseFormatException);
                    return false;
                }

                results = retVal.ToArray();
                errorObj = null;
                return true;
            }
        }

		#endregion

        #region IDriveCommunication Members

        private DrivePersonalityModel personalityModel;
        /// <summary>
        /// SendCommand uses this to turn drive error codes into descriptions; it may be null.
        /// </summary>
        public DrivePersonalityModel PersonalityModel
        {
            get { return personalityModel; }
            set { personalityModel = value; }
        }

        /// <summary>
        /// Explicit interface implementation, so it is reachable only through IDriveCommunication.
        /// A constructor failure becomes a PersonalityFileError carrying the exception message.
        /// </summary>
        bool IDriveCommunication.CreatePersonalityModel(string personalityPath, out IDriveErrorObject errorObj)
        {
            try
            {
                // The property is assigned only after the constructor succeeds, so on failure the
                // previously loaded model stays in place.
                PersonalityModel = new DrivePersonalityModel(personalityPath);
            }
            catch (Exception ex)
            {
                errorObj = new DriveErrorObject() { LibraryErrorCode = (int)LibraryErrorCodes.PersonalityFileError, LibraryErrorDescription = ex.Message };
                return false;
            }
            errorObj = null;
            return true;

        }

        #endregion

        #region Internal

        /// <summary>
        /// Returns 0 for null, empty or unparseable input. A lowercase "0x" prefix means hex, so
        /// "0x1F" gives 31. A trailing 'H' together with at least one hex digit also means hex, so
        /// "1FH" gives 31. Anything else is parsed as decimal, so "12" gives 12 and "ZZ" gives 0.
        /// </summary>
        internal static uint HexToDecimal(string val) 
        {
            if (String.IsNullOrEmpty(val)) return 0;
            try
            {
            if (val.IndexOf("0x") == 0)
            {
                return uint.Parse(val.Substring(2), NumberStyles.HexNumber);
            }
            if ((val.IndexOfAny(new char[] { '0','1','2','3','4','5','6','7','8','9','A', 'B', 'C', 'D', 'E', 'F' }) != -1) && (val.LastIndexOf('H') == (val.Length-1)))
            {
                // The 'H' form is read as hex only when the text has none of the listed non-hex
                // letters or contains no space; otherwise it falls through to the decimal parse.
                if ((val.IndexOfAny(new char[] { 'Q', 'W', 'R', 'T', 'Y', 'U', 'I', 'O', 'P', 'S', 'G', 'J', 'K', 'L', 'Z', 'X', 'V', 'N', 'M', '_' }) == -1) || (val.IndexOf(' ') == -1))
                {
                    return uint.Parse(val.Remove(val.Length - 1), NumberStyles.HexNumber);
                }
            }

            return uint.Parse(val);
            }
            catch {return 0;}

        }

        /// <summary>
        /// Returns the UTF-16 code of the first character as an invariant decimal string.
        /// </summary>
        internal static string ProceedError(string errData)
        {
            short code = (short)errData[0];
            // Characters above 0x7FFF become negative when cast to short, so the sign is flipped
            // back before formatting.
            if (code < 0) code *= -1; // avoid DRV issues
            return code.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Strips a leading "0x" or "0X" and returns any other text unchanged.
        /// </summary>
        internal static string NormalizeHexString(string str)
        {
            if (!str.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                return str;
            }

            return str.Substring(2);
        }

        /// <summary>
        /// NumberStyles.HexNumber does not accept a prefix, so the prefix is removed first. For
        /// example, "0xFF" gives 255.
        /// </summary>
        internal static bool TryParseHexInt32(string str, out int val)
        {
            str = NormalizeHexString(str);
            return Int32.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture also accepts signs, thousands separators, a
        /// decimal point, exponents and currency symbols, not only plain digits.
        /// </summary>
        internal static bool TryParseInt32(string str, out int val)
        {
            return Int32.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

		/// <summary>
		/// These are the exact reply strings StringToResponse recognizes, including the trailing
		/// semicolon.
		/// </summary>
		protected readonly string DOWNLOAD_RESPONSE_ACK_DATA = "ACK_DATA;";
		protected readonly string DOWNLOAD_RESPONSE_ACK_ABORT = "ACK_ABRT0;";
		protected readonly string DOWNLOAD_RESPONSE_NACK_DATA = "NAC_DATA;";
		protected readonly string DOWNLOAD_RESPONSE_NACK_CHCK = "NAC_CHCK;";
		protected readonly string DOWNLOAD_RESPONSE_NACK_ABRT = "NAC_ABRT;";
		protected readonly string DOWNLOAD_RESPONSE_ACK_CMPL = "ACK_CMPL;";

        /// <summary>
        /// A null or empty reply means the drive did not answer in time. A reply matching none of
        /// the six strings is reported as invalid data.
        /// </summary>
        protected SendDataResponseCode StringToResponse(string resp)
        {
            if (String.IsNullOrEmpty(resp)) return SendDataResponseCode.DOWNLOAD_RESPONSE_DATA_TIMEOUT;

            if (resp.CompareTo(DOWNLOAD_RESPONSE_ACK_DATA) == 0)
            {
                return SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_DATA;
            }
            else if (resp.CompareTo(DOWNLOAD_RESPONSE_ACK_ABORT) == 0)
            {
                return SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_ABORT;
            }
            else if (resp.CompareTo(DOWNLOAD_RESPONSE_NACK_DATA) == 0)
            {
                return SendDataResponseCode.DOWNLOAD_RESPONSE_NACK_DATA;
            }
            else if (resp.CompareTo(DOWNLOAD_RESPONSE_NACK_CHCK) == 0)
            {
                return SendDataResponseCode.DOWNLOAD_RESPONSE_NACK_CHCK;
            }
            else if (resp.CompareTo(DOWNLOAD_RESPONSE_NACK_ABRT) == 0)
            {
                return SendDataResponseCode.DOWNLOAD_RESPONSE_NACK_ABRT;
            }
            else if (resp.CompareTo(DOWNLOAD_RESPONSE_ACK_CMPL) == 0)
            {
                return SendDataResponseCode.DOWNLOAD_RESPONSE_ACK_CMPL;
            }
            else
            {
                // invalid response
                return SendDataResponseCode.DOWNLOAD_RESPONSE_INVALID_DATA;
            }
        }
        #endregion


        #region IDriveCommunication Members

        private DriveRecording _driveRecording;
        /// <summary>
        /// Keeps one DriveRecording per connection object and returns the same instance on every
        /// call.
        /// </summary>
        public IDriveRecording GetRecordingObject()
        {
            if (_driveRecording == null)
            {
                _driveRecording = new DriveRecording(this);
            }

            // Clearing the stop flag on each call re-arms a recording that was stopped earlier.
            _driveRecording._isStop = false;
            return _driveRecording;
        }

        #endregion

        #region IUploadDownload Members

        /// <summary>
        /// The factory builds the model and reports errors through errorObject. Only when a model
        /// exists is a worker picked by hardware type: SimplIQ, Titan, or Gold for everything else.
        /// The worker is attached to the model and not kept here; the model is returned. Reading
        /// ProductInfo here may trigger its first load.
        /// </summary>
        public virtual IUploadDownloadModel UploadPersonality(string path, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.UPLOAD_PERSONALITY, this, out errorObject);
            if (model != null)
            {
                Worker worker;
                if (this.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                {
                    worker = new SimpliqUploadWorker();
                }
                else if (this.ProductInfo.HardwareType == DriveHardwareType.Titan)
                {
                    worker = new TitanUploadWorker();
                }
                else
                {
                    worker = new GoldUploadWorker();
                }
                // The factory's result is cast to the concrete UploadDownloadModel before
                // attaching, because workers take that type.
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        /// <summary>
        /// Only SimplIQ gets its own worker here; Titan and all other hardware use the Gold upload
        /// worker.
        /// </summary>
        public virtual IUploadDownloadModel UploadBinParameters(string path, UploadBinSettings settings, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.UPLOAD_BIN_PARAMS, this, settings, out errorObject);
            if (model != null)
            {
                Worker worker;
                if (this.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                {
                    worker = new SimpliqUploadWorker();
                }
                else
                {
                    worker = new GoldUploadWorker();
                }
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        /// <summary>
        /// Text parameter uploads use the same worker regardless of hardware type.
        /// </summary>
        public virtual IUploadDownloadModel UploadTxtParameters(string path, UploadTxtSettings settings, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.UPLOAD_TXT_PARAMS, this, settings, out errorObject);
            if (model != null)
            {
                Worker worker = new UploadParamsTxtWorker();
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        /// <summary>
        /// Same as the overload above, but the factory is called without a file path.
        /// </summary>
        public virtual IUploadDownloadModel UploadTxtParameters(UploadTxtSettings settings, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(OPERATION_TYPE.UPLOAD_TXT_PARAMS, this, settings, out errorObject);
            if (model != null)
            {
                Worker worker = new UploadParamsTxtWorker();
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        /// <summary>
        /// Same two-way choice as for binary parameters: SimplIQ or Gold.
        /// </summary>
        public virtual IUploadDownloadModel UploadProgram(string path, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.UPLOAD_PROGRAM, this, out errorObject);
            if (model != null)
            {
                Worker worker;
                if (this.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                {
                    worker = new SimpliqUploadWorker();
                }
                else
                {
                    worker = new GoldUploadWorker();
                }
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;

        }

        /// <summary>
        /// Firmware downloads use the three-way choice: SimplIQ, Titan, or Gold for all other
        /// hardware.
        /// </summary>
        public virtual IUploadDownloadModel DownloadFirmware(string path, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.DOWNLOAD_FW, this, out errorObject);
            if (model != null)
            {
                Worker worker;
                if (this.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                {
                    worker = new SimpliqDownloadWorker();
                }
                else if (this.ProductInfo.HardwareType == DriveHardwareType.Titan)
                {
                    worker = new TitanDownloadWorker();
                }
                else
                {
                    worker = new GoldDownloadWorker();
                }
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        /// <summary>
        /// SimplIQ gets its own download worker; all other hardware uses the Gold download worker.
        /// </summary>
        public virtual IUploadDownloadModel DownloadBinParameters(string path, DownloadBinSettings settings, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.DOWNLOAD_BIN_PARAMS, this, settings, out errorObject);
            if (model != null)
            {
                Worker worker;
                if (this.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                {
                    worker = new SimpliqDownloadWorker();
                }
                else
                {
                    worker = new GoldDownloadWorker();
                }
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        /// <summary>
        /// Text parameter downloads use one worker for every hardware type.
        /// </summary>
        public virtual IUploadDownloadModel DownloadTxtParameters(string path, DownloadTxtSettings settings, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.DOWNLOAD_TXT_PARAMS, this, settings, out errorObject);
            if (model != null)
            {
                Worker worker = new DownloadParamsTxtWorker();
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        /// <summary>
        /// Same SimplIQ-or-Gold choice as for binary parameter downloads.
        /// </summary>
        public virtual IUploadDownloadModel DownloadProgram(string path, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.DOWNLOAD_PROGRAM, this, out errorObject);
            if (model != null)
            {
                Worker worker;
                if (this.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                {
                    worker = new SimpliqDownloadWorker();
                }
                else
                {
                    worker = new GoldDownloadWorker();
                }
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }

        public virtual IUploadDownloadModel DownloadPal(string path, PalSettings settings, out IDriveErrorObject errorObject)
        {
            IUploadDownloadModel model = UploadDownloadModelFactory.CreateUploadDownloadModel(path, OPERATION_TYPE.DOWNLOAD_PAL, this, settings, out errorObject);
            if (model != null)
            {
                // The hardware check is made only after the factory has created the model, so for
                // SimplIQ the exception is raised even though a model was built.
                if (this.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                {
                    throw new NotSupportedException();
                }
                
                Worker worker = new GoldDownloadWorker();
                worker.AttachModel(model as UploadDownloadModel);
            }
            return model;
        }
        #endregion
    }
}
