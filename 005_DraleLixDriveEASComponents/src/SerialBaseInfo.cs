namespace DraleLix.Drive.EASComponents
{
    using System;
    using System.IO.Ports;

    /// <summary>
    /// In this object you hold serial port base settings
    /// </summary>
    public class SerialBaseInfo : ISerialBaseInfo, IComparable
    {
        #region variabls
        string _comPort;
        uint _baudRate;
        Parity _parity;
        byte _stopbits;
        byte _bytesize;
        #endregion variabls

        #region ctor
        /// <summary>
        /// Initiate the serial port settings
        /// </summary>
        /// <param name="comPort"></param>
        /// <param name="baudRate"></param>
        /// <param name="parity"></param>
        /// <param name="stopbits"></param>
        /// <param name="bytesize"></param>
        public SerialBaseInfo(string comPort,uint baudRate = 0,Parity parity = Parity.None, byte stopbits = 0, byte bytesize = 0)
        {
            this._comPort = comPort;
            this._baudRate = baudRate;
            this._parity = parity;
            this._stopbits = stopbits;
            this._bytesize = bytesize;
        }
        #endregion ctor

        #region properties

        /// <summary>
        /// COM port name
        /// </summary>
        public string ComPort
        {
            get
            {
                return _comPort;
            }
        }

        /// <summary>
        /// The serial port speed
        /// </summary>
        public uint Baudrate
        {
            get
            {
                return _baudRate;
            }
        }

        /// <summary>
        /// Determines the parity-checking protocol.
        /// </summary>
        public Parity Parity
        {
            get
            {
                return _parity;
            }
        }

        /// <summary>
        /// Number of stop bits to be used
        /// </summary>
        public byte Stopbits
        {
            get
            {
                return _stopbits;
            }
        }

        /// <summary>
        /// Size of serial byte
        /// </summary>
        public byte Bytesize
        {
            get
            {
                return _bytesize;
            }
        }
        #endregion properties

        /// <summary>
        /// compares 2 objects.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // Any object that is not an ISerialBaseInfo returns -2, so -1 and -2 tell a null apart
            // from a foreign type; neither value is an ordering.
            if (obj == null)
            {
                return -1;
            }

            ISerialBaseInfo ser = obj as ISerialBaseInfo;
            if (ser == null)
            {
                return -2;
            }

            // The result gives the position of the first field that differs, from 1 to 5, not
            // which side is larger. It is not suited to sorting, and swapping the arguments gives
            // the same value.
            if (ComPort != ser.ComPort)
            {
                return 1;
            }
            else if (Baudrate != ser.Baudrate)
            {
                return 2;
            }
            else if (Parity != ser.Parity)
            {
                return 3;
            }
            else if (Stopbits != ser.Stopbits)
            {
                return 4;
            }
            else if (Bytesize != ser.Bytesize)
            {
                return 5;
            }
            else
            {
                return 0;
            }
        }
    }
}
