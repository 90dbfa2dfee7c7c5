namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Holds the link type and the settings of that link; DriveCommunicationFactory fills it in.
    /// </summary>
    public class DriveCommunicationInfo : IDriveCommunicationInfo
    {
        #region Fields

        private readonly CommunicationType _commType;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an info object for the given link type with no link settings yet.
        /// </summary>
        public DriveCommunicationInfo(CommunicationType type)
        {
            _commType = type;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The link type.
        /// </summary>
        public CommunicationType CommType
        {
            get { return _commType; }
        }

        /// <summary>
        /// Address settings for UDP and TCP.
        /// </summary>
        public IIPBaseInfo IPCommInfo { get; set; }

        /// <summary>
        /// Port settings for USB and RS232.
        /// </summary>
        public ISerialBaseInfo SerialCommInfo { get; set; }

        /// <summary>
        /// Node settings for CAN.
        /// </summary>
        public DriveCAN.ICANNodeInfo CANNodeInfo { get; set; }

        #endregion

        #region Validation

        /// <summary>
        /// UDP or TCP with a drive address; the host address may be null (any local address).
        /// </summary>
        public bool IsValidForIPBaseConnection()
        {
            return (CommType == CommunicationType.UDP || CommType == CommunicationType.TCP)
                && IPCommInfo != null && IPCommInfo.Address != null;
        }

        /// <summary>
        /// RS232 with a port name and a baud rate.
        /// </summary>
        public bool IsValidForRS232Connection()
        {
            return CommType == CommunicationType.RS232
                && SerialCommInfo != null && !string.IsNullOrEmpty(SerialCommInfo.ComPort)
                && SerialCommInfo.Baudrate > 0;
        }

        /// <summary>
        /// USB with a port name; a baud rate of 0 means the default.
        /// </summary>
        public bool IsValidForUSBConnection()
        {
            return CommType == CommunicationType.USB
                && SerialCommInfo != null && !string.IsNullOrEmpty(SerialCommInfo.ComPort);
        }

        #endregion
    }
}
