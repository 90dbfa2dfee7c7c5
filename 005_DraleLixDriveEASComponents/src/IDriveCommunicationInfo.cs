namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Describes how to reach a drive: the link type and the settings of that link.
    /// </summary>
    public interface IDriveCommunicationInfo
    {
        /// <summary>
        /// The link type.
        /// </summary>
        CommunicationType CommType { get; }

        /// <summary>
        /// Address settings for UDP and TCP.
        /// </summary>
        IIPBaseInfo IPCommInfo { get; }

        /// <summary>
        /// Port settings for USB and RS232.
        /// </summary>
        ISerialBaseInfo SerialCommInfo { get; }

        /// <summary>
        /// Node settings for CAN.
        /// </summary>
        DriveCAN.ICANNodeInfo CANNodeInfo { get; }

        /// <summary>
        /// True when the info describes a usable UDP or TCP link.
        /// </summary>
        bool IsValidForIPBaseConnection();

        /// <summary>
        /// True when the info describes a usable RS232 link.
        /// </summary>
        bool IsValidForRS232Connection();

        /// <summary>
        /// True when the info describes a usable USB link.
        /// </summary>
        bool IsValidForUSBConnection();
    }
}
