/*
 * Console program that asks for a UDP, USB or RS232 link to a drive, connects, loads a personality
 * file, and then runs a text-parameter upload with the file parametersTxt.gprm in the working
 * directory. Main builds the connection and hands off to StartUploadParameters, which sets
 * filters, attaches EventHandle to every operation event and starts the operation. The static
 * ManualResetEvent keeps Main blocked until the operation finishes, fails or is canceled, or
 * cannot be created or started; each of those paths sets it.
 */
using System;
using System.Linq;
using System.Net;
using System.IO.Ports;
using System.IO;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.Personality;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using System.Threading;

namespace DriveDotNetUploadPersonalityAndUploadTxtParameters
{
    class Program
    {
        /// <summary>
        /// Created by Main and used by StartUploadParameters, so it must be connected and hold a
        /// personality model before the upload is requested.
        /// </summary>
        private static IDriveCommunication communication;
        /// <summary>
        /// Starts unsignaled so WaitOne in Main blocks; being manual-reset, it stays signaled once
        /// any ending path sets it.
        /// </summary>
        private static ManualResetEvent mre = new ManualResetEvent(false);
        static void Main(string[] args)
        {
            Console.WriteLine("Which communication type do you need? 1. UDP, 2. USB, 3. RS232");
            // int.Parse throws on non-numeric input, so such input ends the program with an
            // exception instead of reaching the default branch.
            int choice = int.Parse(Console.ReadLine());
            IDriveCommunicationInfo communicationInfo = null;

            string ipAddress, hostIpAddress, portName;
            uint baudRate;
            IDriveErrorObject er;
            string personalityPath;

            // Any choice other than 1, 2 or 3 is reported and ends the program.
            switch (choice)
            {
                case 1: //UDP
                    Console.WriteLine("Please enter the drive IP address");
                    ipAddress = Console.ReadLine();
                    Console.WriteLine("Please enter the host IP address");
                    hostIpAddress = Console.ReadLine();
                    // IPAddress.Parse throws on malformed text, and neither address is checked
                    // beforehand.
                    communicationInfo = DriveCommunicationFactory.CreateUDPCommunicationInfo(IPAddress.Parse(ipAddress), IPAddress.Parse(hostIpAddress));
                    Console.WriteLine("Established UDP communication for IP address " + ipAddress + ", host IP address: " + hostIpAddress);
                    break;
                case 2: //USB
                    Console.WriteLine("Please enter COM port name");
                    portName = Console.ReadLine();
                    communicationInfo = DriveCommunicationFactory.CreateUSBCommunicationInfo(portName);
                    Console.WriteLine("Established USB communication for COM port " + portName);
                    break;
                case 3: //RS232
                    Console.WriteLine("Please enter COM port name");
                    portName = Console.ReadLine();
                    Console.WriteLine("Please enter baud rate");
                    // uint.Parse rejects negative or non-numeric baud rates by throwing; parity is
                    // fixed to none.
                    baudRate = uint.Parse(Console.ReadLine());
                    communicationInfo = DriveCommunicationFactory.CreateRS232CommunicationInfo(portName, baudRate, Parity.None);
                    Console.WriteLine("Established RS232 communication for COM port " + portName + " and baud rate " + baudRate);
                    break;
                default:
                    Console.WriteLine("Unknown communication type " + choice);
                    return;
            }
            // The default branch returns, so communicationInfo is never null here. Only the info
            // object exists until this point; the link is opened by Connect below.
            communication = DriveCommunicationFactory.CreateCommunication(communicationInfo);
            
            // On failure the error is printed and Main ends without waiting on the event.
            if (!communication.Connect(out er))
            {
                Console.WriteLine(er);
            }
            else
            {
                Console.WriteLine("Please enter Personality file path:");
                personalityPath = Console.ReadLine();
                try
                {
                    // If loading throws, the message is shown and Main waits for Enter, then
                    // returns without starting the upload.
                    communication.PersonalityModel = new DrivePersonalityModel(personalityPath);//load personality file
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.ReadLine();
                    return;
                }
                StartUploadParameters();
                // Blocks until an ending path sets the event; the following ReadLine keeps the
                // console open until Enter.
                mre.WaitOne();
                Console.ReadLine();
            }
        }

        private static void StartUploadParameters()
        {
            IDriveErrorObject er;

            UploadTxtSettings settings = new UploadTxtSettings();
            settings.CreateFoEXml = false;//create Friendly Object Exchange XML (false as default)
            settings.StopOnError = false;//stop operation on error (false as default)
            settings.LoadToRAM = false;//If true will save the uploaded txt to the drive's RAM (false as default)
            settings.Filters.Add(new ParametersFilter("KG", ArrayFilterType.UploadFromIndex, 10, 50));//filter - upload array KG, from index 10 to 50 
            settings.Filters.Add(new ParametersFilter("ET", ArrayFilterType.UploadIndexesAbove, 2));//filter - upload array ET indexes above 2

            // The path is built from the current working directory, not the executable's folder. A
            // null model means the request was refused, and er then holds the reason.
            IUploadDownloadModel model = communication.UploadTxtParameters(Path.Combine(Environment.CurrentDirectory, "parametersTxt.gprm"),
                                                                         settings,
                                                                         out er);
            if (model == null)
            {
                Console.WriteLine(er);
                // Without this Set, Main would wait forever, since no events can arrive.
                mre.Set();
            }
            else
            {
                // One handler serves all five events; it decides what to print from the model's
                // OperationStatus, not from which event fired.
                model.OnStart += EventHandle;//when operation start
                model.OnProgress += EventHandle;//when operation progress
                model.OnFinish += EventHandle;//when operation finish
                model.OnFailed += EventHandle;//when operation failed
                model.OnCancel += EventHandle;//when operation canceled

                if (!model.Start(out er)) //start operation
                {
                    // Start failing means no events will come, so the event is set here instead.
                    Console.WriteLine(er);
                    mre.Set();
                }
            }
        }

        private static void EventHandle(object sender, EventArgs e)//each event
        {
            // Relies on the sender being the model these handlers were attached to.
            IUploadDownloadModel uploadModel = sender as IUploadDownloadModel;
            // Only finished, failed and canceled release Main; started and progress just print.
            switch (uploadModel.OperationStatus)
            {
                case OPERATION_STATUS.STARTED:
                    Console.WriteLine("Started");
                    break;
                case OPERATION_STATUS.FINISHED:
                    Console.WriteLine("FINISHED");
                    mre.Set();
                    break;
                case OPERATION_STATUS.FAILED:
                    Console.WriteLine("FAILED");
                    Console.WriteLine(uploadModel.Description);
                    mre.Set();
                    break;
                case OPERATION_STATUS.CANCELED:
                    Console.WriteLine("CANCELED");
                    mre.Set();
                    break;
                case OPERATION_STATUS.PROGRESS:
                    // Dots have no newline, so the final status word follows them on the same
                    // line.
                    Console.Write(".");//write progress
                    break;
            }
        }
    }
}
