/*
 * Finds drives and turns each into connection info through DriveCommunicationFactory. IP drives
 * come from a UDP search in the DeviceUdpLocator library. Serial ports come from a WMI query over
 * Win32_PnPEntity, with the COM name cut from the device caption. Entries whose manufacturer
 * equals the manufacturer constant are listed as USB drives, and other entries with COM in the
 * caption are listed as RS232 ports at the default baud rate.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using DeviceUdpLocator;
using System.Management;



namespace DraleLix.Drive.EASComponents.Locator
{
    public class DriveLocator
    {
        /// <summary>
        /// The baud rate given to every RS232 entry that GetRS232Devices builds.
        /// </summary>
        private static readonly uint defaultBaudRate = 115200;
        /// <summary>
        /// An exact, case-sensitive match against the WMI Manufacturer property decides between USB
        /// and RS232 in the port scans.
        /// </summary>
        private static readonly string Elmomanufacturer = "GALLEREX LTD.";
        /// <summary>
        /// Search for all  IP devices:
        /// </summary>
        /// <returns>
        /// List - from key = string (device id) and value = IDriveCommunicationInfo.
        /// </returns>
        public static IList<KeyValuePair<string, IDriveCommunicationInfo>> GetUDPDevices()
        {
            IList<KeyValuePair<string, IDriveCommunicationInfo>> foundItems = new List<KeyValuePair<string, IDriveCommunicationInfo>>();

            // Calls UdpLocator.LocateGoldDrives with the argument 1500 and gets one identity back
            // per drive found.
            List<IpAddressIdentity> udpDevices = UdpLocator.LocateGoldDrives(1500);

            foreach (var ipAddressIdentity in udpDevices)
            {
                // The key is the device id. The info pairs the drive address with the local NIC
                // address and, through the factory overload without a port, gets port 5001.
                foundItems.Add(new KeyValuePair<string, IDriveCommunicationInfo>(ipAddressIdentity.DeviceId, DriveCommunicationFactory.CreateUDPCommunicationInfo(ipAddressIdentity.DeviceIpAddress, ipAddressIdentity.NicIpAddress)));
            }
            return foundItems;
        }
        /// <summary>
        /// Search for all USB devices:
        /// </summary>
        /// <returns> List of IDriveCommunicationInfo
        /// </returns>
        public static IList<IDriveCommunicationInfo> GetUSBDevices()
        {
            IList<IDriveCommunicationInfo> driveCommunication = new List<IDriveCommunicationInfo>();

            var ports = GetUSBPorts();

            foreach (var port in ports)
            {
                // Each port becomes USB info with baud rate 0, which USBCom later opens at 19200.
                driveCommunication.Add(DriveCommunicationFactory.CreateUSBCommunicationInfo(port));
            }

            return driveCommunication;
        }

        /// <summary>
        /// Search for all RS232 devices:
        /// </summary>
        /// <returns> List for IDriveCommunicationInfo
        /// </returns>
        public static IList<IDriveCommunicationInfo> GetRS232Devices()
        {
            IList<IDriveCommunicationInfo> driveCommInfo = new List<IDriveCommunicationInfo>();

            var ports = GetRS232Ports();

            foreach (var port in ports)
            {
                driveCommInfo.Add(DriveCommunicationFactory.CreateRS232CommunicationInfo(port, defaultBaudRate));
            }

            return driveCommInfo;
        }

        private static List<string> GetUSBPorts()
        {
            var ports = new List<string>();


            // The using statements dispose the WMI searcher and the result collection once the
            // loop ends.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
            using (var results = searcher.Get())
            foreach (var queryObj in results)
            {
                // Any exception for one entry, such as a missing Caption, skips only that entry.
                try
                {
                    string manufacturer = string.Empty;
                    if (queryObj["Manufacturer"] != null)
                    {
                        manufacturer = queryObj["Manufacturer"].ToString();
                    }

                    if (manufacturer == Elmomanufacturer)
                    {
                        string caption = queryObj["Caption"].ToString();

                        // The port name is the text inside the last parentheses of the caption.
                        // For "Device (COM3)", '(' is at 4 so the start is 5, ')' is at 9, and
                        // Substring(5, 4) gives "COM3". With no '(' the start becomes 0 and the
                        // entry is skipped.
                        int indxOfbracket = caption.LastIndexOf('(') + 1;

                        int endIndexOfBracket = caption.LastIndexOf(')');

                        if (indxOfbracket > 0 && endIndexOfBracket > 0 && endIndexOfBracket > indxOfbracket)
                        {
                            ports.Add(caption.Substring(indxOfbracket, endIndexOfBracket - indxOfbracket));
                        }
                    }
                }
                catch { }
            }

            return ports;
        }

        private static List<string> GetRS232Ports()
        {
            var ports = new List<string>();

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
            using (var results = searcher.Get())
            foreach (var queryObj in results)
            {
                try
                {
                    string manufacturer = string.Empty;
                    if (queryObj["Manufacturer"] != null)
                    {
                        manufacturer = queryObj["Manufacturer"].ToString();
                    }
                    // The caption must contain COM and the manufacturer must differ from the
                    // constant, so USB drive ports are left out. A null Caption throws, and the
                    // catch skips that entry.
                    if (queryObj["Caption"].ToString().Contains("COM") && manufacturer != Elmomanufacturer)
                    {
                        string caption = queryObj["Caption"].ToString();

                        int indxOfbracket = caption.LastIndexOf('(') + 1;

                        int endIndexOfBracket = caption.LastIndexOf(')');

                        if (indxOfbracket > 0 && endIndexOfBracket > 0 && endIndexOfBracket > indxOfbracket)
                        {
                            ports.Add(caption.Substring(indxOfbracket, endIndexOfBracket - indxOfbracket));
                        }
                    }
                }
                catch { }
            }

            return ports;
        }
    }
}
