// Stand-in drive (stubs/DriveSimulator): the drive's two serial ports, ./COM7 (USB) and ./COM8 (RS232), and the device table ./PnPDevices.txt.
using System;
using System.IO;

namespace DriveSimulator
{
    /// <summary>
    /// Makes ./COM7 (the drive's USB virtual COM port) and ./COM8 (its RS232 port) in the working
    /// folder, then writes ./PnPDevices.txt, the device table that the stand-in System.Management
    /// reads in place of Windows' device manager: one device a line, "Caption TAB Manufacturer".
    /// All three are removed on exit.
    /// </summary>
    public class SerialPorts : IDriveLink
    {
        #region Constants

        public const string UsbPortName = "COM7";
        public const string Rs232PortName = "COM8";
        public const string DeviceTableName = "PnPDevices.txt";

        #endregion

        #region Fields

        private readonly DriveInterpreter _interpreter;
        private readonly SimulatorSettings _settings;
        private PtyPort _usb;
        private PtyPort _rs232;
        private string _deviceTable;

        #endregion

        #region Constructors

        public SerialPorts(DriveInterpreter interpreter, SimulatorSettings settings)
        {
            _interpreter = interpreter;
            _settings = settings;
        }

        #endregion

        #region Functions

        public string Start()
        {
            _usb = new PtyPort(_interpreter, Path.Combine(_settings.WorkingFolder, UsbPortName));
            _usb.Open();
            _rs232 = new PtyPort(_interpreter, Path.Combine(_settings.WorkingFolder, Rs232PortName));
            _rs232.Open();
            _deviceTable = Path.Combine(_settings.WorkingFolder, DeviceTableName);
            File.WriteAllText(_deviceTable,
                "USB Serial Device (" + UsbPortName + ")\tGALLEREX LTD.\n" +
                "Communications Port (" + Rs232PortName + ")\t(Standard port types)\n");
            return "serial ./" + UsbPortName + " (USB), ./" + Rs232PortName + " (RS232), ./" + DeviceTableName;
        }

        public void Dispose()
        {
            if (_deviceTable != null && File.Exists(_deviceTable))
            {
                File.Delete(_deviceTable);
            }
            // Both socat processes stop at the same time, then each is waited for.
            if (_usb != null)
            {
                _usb.Close();
            }
            if (_rs232 != null)
            {
                _rs232.Close();
            }
            if (_usb != null)
            {
                _usb.Dispose();
            }
            if (_rs232 != null)
            {
                _rs232.Dispose();
            }
        }

        #endregion
    }
}
