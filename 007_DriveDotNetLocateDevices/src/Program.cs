/*
 * A console menu that repeatedly asks which bus to search (UDP, USB or RS232), calls the matching
 * DriveLocator query and prints one line per drive found, or a notice when the returned list is
 * empty. The loop has no exit, so the program runs until the process is stopped.
 */
namespace DriveDotNetLocateDevices
{
    using System;
    using System.Collections.Generic;
    using DraleLix.Drive.EASComponents;
    using DraleLix.Drive.EASComponents.Locator;

    internal class Program
    {
        #region Methods

        private static void Main(string[] args)
        {
            while(true)
            {
                Console.WriteLine("1. Locate UDP, 2. Locate USB, 3. Locate RS232");
                // int.Parse throws on text that is not a whole number. A number other than 1, 2 or
                // 3 matches no case, so the menu is simply shown again.
                switch(int.Parse(Console.ReadLine()))
                {
                    case 1:
                        // UDP results come as key/value pairs; only the value's IP details are
                        // printed, as the address followed by the host address.
                        IList<KeyValuePair<string, IDriveCommunicationInfo>> ipList = DriveLocator.GetUDPDevices();
                        if(ipList.Count > 0)
                            foreach(KeyValuePair<string, IDriveCommunicationInfo> item in ipList)
                            {
                                IDriveCommunicationInfo device = item.Value;
                                Console.WriteLine(device.IPCommInfo.Address + " , " + device.IPCommInfo.HostAddress);
                            }
                        else
                            Console.WriteLine("No devices found");
                        break;
                    case 2:
                        IList<IDriveCommunicationInfo> usbList = DriveLocator.GetUSBDevices();
                        if(usbList.Count > 0)
                            foreach(IDriveCommunicationInfo item in usbList)
                            {
                                // USB devices are reported by their COM port alone.
                                Console.WriteLine(item.SerialCommInfo.ComPort);
                            }
                        else
                            Console.WriteLine("No devices found");
                        break;
                    case 3:
                        IList<IDriveCommunicationInfo> comList = DriveLocator.GetRS232Devices();
                        if(comList.Count > 0)
                            foreach(IDriveCommunicationInfo item in comList)
                            {
                                // RS232 entries also carry a baud rate, which is printed after the
                                // port.
                                Console.WriteLine(item.SerialCommInfo.ComPort + " , " + item.SerialCommInfo.Baudrate);
                            }
                        else
                            Console.WriteLine("No devices found");
                        break;
                }
            }
        }

        #endregion
    }
}
