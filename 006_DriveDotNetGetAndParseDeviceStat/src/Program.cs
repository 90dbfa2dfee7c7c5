/*
 * Reads a connection type and its settings from the console, builds matching connection info
 * through DriveCommunicationFactory, connects to the drive, asks it for its status register with
 * the "sr" command and prints each property of the parsed result. The steps must run in this
 * order: the info must exist before the communication object is created, and the connection must
 * succeed before the command is sent. The status register parser is picked from the connected
 * drive's ProductInfo. Any exit from the try block waits for a key press first.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Net;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.StatusRegister;

namespace DriveDotNetGetAndParseDeviceStatusRegister
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Which communication type do you need? 1. UDP, 2. USB, 3. RS232");
            int communicationType = int.Parse(Console.ReadLine());
            
            IDriveCommunication driveCommunication;
            IDriveCommunicationInfo driveCommunicationInfo = null;

            // Any other number is reported and ends the program; a non-numeric entry makes
            // int.Parse throw before this point.
            switch (communicationType)
            {
                case 1:
                    Console.WriteLine("Please enter the drive IP address");
                    string driveIpAddress = Console.ReadLine();
                    Console.WriteLine("Please enter the host IP address");
                    string hostIpAddress = Console.ReadLine();

                    // IPAddress.Parse throws on text that is not an IP address; this happens
                    // before the try block, so the program ends without waiting for a key.
                    driveCommunicationInfo = DriveCommunicationFactory.CreateUDPCommunicationInfo(
                        IPAddress.Parse(driveIpAddress),
                        IPAddress.Parse(hostIpAddress));

                    Console.WriteLine("Established UDP communication for IP address " + driveIpAddress
                        + ", host IP address: " + hostIpAddress);
                    break;
                case 2:
                    Console.WriteLine("Please enter COM port name");
                    string comName = Console.ReadLine();

                    driveCommunicationInfo = DriveCommunicationFactory.CreateUSBCommunicationInfo(comName);
                    Console.WriteLine("Established USB communication for COM port " + comName);
                    break;

                case 3:
                    Console.WriteLine("Please enter COM port name");
                    comName = Console.ReadLine();

                    Console.WriteLine("Please enter baud rate");
                    // UInt32.Parse throws on negative or non-numeric input, again outside the try
                    // block.
                    uint baudRate = UInt32.Parse(Console.ReadLine());
                        
                    // Parity is fixed at none; only the port name and baud rate come from the
                    // user.
                    driveCommunicationInfo = DriveCommunicationFactory.CreateRS232CommunicationInfo(comName, baudRate, Parity.None);
                    Console.WriteLine("Established RS232 communication for COM port " + comName + " and baud rate " + baudRate);
                    break;

                default:
                    Console.WriteLine("Unknown communication type " + communicationType);
                    return;
            }

            try
            {
                // Create a new communication object.
                driveCommunication = DriveCommunicationFactory.CreateCommunication(
                    driveCommunicationInfo);

                // Connect to the drive.
                IDriveErrorObject errorObject;
                // On failure, errorObject holds the reason, which is printed as it is before the
                // program stops.
                var success = driveCommunication.Connect(out errorObject);

                if (false == success)
                {
                    Console.WriteLine(errorObject);
                    return;
                }

                // Get and analyze device status register
                string response;
                // On success, response holds the drive's reply text, which AnalyzeRegister parses
                // below.
                success = driveCommunication.SendCommandAnalizeError("sr", out response, out errorObject, 2000);
                if (false == success)
                {
                    Console.WriteLine("Failed to get Status Register from the drive. error = " + errorObject);
                    return;
                }

                // The parser depends on the connected drive's product info, so this call only
                // makes sense after a successful Connect.
                var statusRegister = StatusRegisterFactory.CreateStatusRegister(driveCommunication.ProductInfo);

                success = statusRegister.AnalyzeRegister(response);

                if (false == success)
                {
                    Console.WriteLine("Failed to Analyze Status Register");
                    return;
                }

                // TypeDescriptor lists the register's properties at run time, so each one is
                // printed without naming it here. For example, a Boolean property Fault set to
                // true prints "Fault = True".
                foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(statusRegister))
                {
                    string propName = pd.Name;
                    var value = pd.GetValue(statusRegister);
                    Console.WriteLine("{0} = {1}", propName, value);
                }
            }
            finally
            {
                // Also runs on the early returns and on exceptions thrown inside the try, keeping
                // the console window open until a key is pressed.
                Console.ReadKey();
            }
        }
    }
}
