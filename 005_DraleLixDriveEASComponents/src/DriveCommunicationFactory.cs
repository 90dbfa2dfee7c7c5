/*
 * Builds drive connection settings and the connection objects that use them. Each Create...Info
 * method wraps a CommunicationType and its matching IP, serial or CAN settings in a
 * DriveCommunicationInfo. CreateCommunication then reads that info's CommType, picks the transport
 * class and passes the same info to its InitCommunication. The expected order is to build the info
 * first and then hand it to CreateCommunication.
 */
using System.Net;
using System.IO.Ports;
using DraleLix.Drive.EASComponents.DriveCAN;

namespace DraleLix.Drive.EASComponents
{
    public class DriveCommunicationFactory
    {
        /// <summary>
        /// TCP and UDP share one class, which picks its socket type from the type it is given. A
        /// CommType not listed in the switch leaves drvcom null, so null is returned and no init is
        /// called.
        /// </summary>
        public static IDriveCommunication CreateCommunication(IDriveCommunicationInfo info)
        {
            IDriveCommunication drvcom = null;
            switch (info.CommType)
            {
                case CommunicationType.TCP:
                case CommunicationType.UDP:
                    drvcom = new DriveIPCommunication(info.CommType);
                    break;
                case CommunicationType.RS232:
                    drvcom = new DriveRS232Communication();
                    break;
                case CommunicationType.USB:
                    drvcom = new DriveUSBCommunication();
                    break;
                case CommunicationType.CAN:
                    drvcom = new DriveCANCommunication();
                    break;
            }

            // The bool from InitCommunication is not checked here, so the object is returned
            // whether or not the info passed its validity check.
            if (drvcom != null) drvcom.InitCommunication(info);

            return drvcom;
        }

        public static IDriveCommunicationInfo CreateCommunicationInfoByType(CommunicationType type)
        {
            return new DriveCommunicationInfo(type);
        }

        /// <summary>
        /// This overload takes no port and fills in 5001 for the IPBaseInfo.
        /// </summary>
        public static IDriveCommunicationInfo CreateUDPCommunicationInfo(IPAddress Address, IPAddress HostAddress)
        {
            return new DriveCommunicationInfo(CommunicationType.UDP)
            {
                IPCommInfo = new IPBaseInfo(Address, HostAddress, 5001)
            };
        }

        public static IDriveCommunicationInfo CreateUDPCommunicationInfo(IPAddress Address, IPAddress HostAddress, ushort port)
        {
            return new DriveCommunicationInfo(CommunicationType.UDP)
            {
                IPCommInfo = new IPBaseInfo(Address, HostAddress, port)
            };
        }

        public static IDriveCommunicationInfo CreateTCPCommunicationInfo(IPAddress Address, IPAddress HostAddress, ushort port)
        {
            return new DriveCommunicationInfo(CommunicationType.TCP)
            {
                IPCommInfo = new IPBaseInfo(Address, HostAddress, port)
            };
        }

        /// <summary>
        /// This overload and the others that take a ready info object store it as given, with no
        /// check.
        /// </summary>
        public static IDriveCommunicationInfo CreateUDPCommunicationInfo(IIPBaseInfo ipInfo)
        {
            return new DriveCommunicationInfo(CommunicationType.UDP)
            {
                IPCommInfo = ipInfo
            };
        }

        /// <summary>
        /// Stop bits and byte size are passed as 0. USBCom.Connect reads only the port, baud rate
        /// and parity from SerialCommInfo, and it always opens with one stop bit and 8 data bits.
        /// </summary>
        public static IDriveCommunicationInfo CreateRS232CommunicationInfo(string comPort, uint baudRate, Parity parity = Parity.None)
        {
            return new DriveCommunicationInfo(CommunicationType.RS232)
            {
                SerialCommInfo = new SerialBaseInfo(comPort, baudRate, parity, 0, 0)
            };
        }

        public static IDriveCommunicationInfo CreateRS232CommunicationInfo(string comPort, uint baudRate, Parity parity, byte stopbits, byte bytesize)
        {
            return new DriveCommunicationInfo(CommunicationType.RS232)
            {
                SerialCommInfo = new SerialBaseInfo(comPort, baudRate, parity, stopbits, bytesize)
            };
        }

        public static IDriveCommunicationInfo CreateRS232CommunicationInfo(ISerialBaseInfo serialInfo)
        {
            return new DriveCommunicationInfo(CommunicationType.RS232)
            {
                SerialCommInfo = serialInfo
            };
        }

        /// <summary>
        /// The baud rate is stored as 0, which USBCom.CreateCommunication turns into 19200 when it
        /// opens the port.
        /// </summary>
        public static IDriveCommunicationInfo CreateUSBCommunicationInfo(string comPort)
        {
            return new DriveCommunicationInfo(CommunicationType.USB)
            {
                SerialCommInfo = new SerialBaseInfo(comPort, 0, Parity.None, 0, 0)
            };
        }

        public static IDriveCommunicationInfo CreateUSBCommunicationInfo(ISerialBaseInfo serialInfo)
        {
            return new DriveCommunicationInfo(CommunicationType.USB)
            {
                SerialCommInfo = serialInfo
            };
        }

        public static IDriveCommunicationInfo CreateCANCommunicationInfo(ICANNodeInfo canNodeInfo)
        {
            return new DriveCommunicationInfo(CommunicationType.CAN)
            {
                CANNodeInfo = canNodeInfo
            };
        }

        /// <summary>
        /// A Kvaser node is identified by a baud-rate string, a bus number and a node number.
        /// </summary>
        public static IDriveCommunicationInfo CreateCANKvaserCommunicationInfo(string boardBaudRate, uint busID, ushort nodeID, CANNodeType nodeType)
        {
            return new DriveCommunicationInfo(CommunicationType.CAN)
            {
                CANNodeInfo = new CANNodeInfo(CANBoardManufacturer.Kvaser, boardBaudRate, busID, nodeID, nodeType)
            };
        }

        /// <summary>
        /// A GMAS node is reached through the board's IP address and host address and is named by
        /// its axis.
        /// </summary>
        public static IDriveCommunicationInfo CreateCANGMASCommunicationInfo(IPAddress boardIP, IPAddress boardIPHost, string axisName, CANNodeType nodeType)
        {
            return new DriveCommunicationInfo(CommunicationType.CAN)
            {
                CANNodeInfo = new CANNodeInfo(CANBoardManufacturer.GMAS, boardIP, boardIPHost, axisName, nodeType)
            };
        }
    }
}
