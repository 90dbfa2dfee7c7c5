/*
 * Runs a console session that connects to a drive over UDP, USB or RS232, downloads a text
 * parameters file to it and waits for the outcome. Main reads the link type and its settings,
 * builds connection info through the factory, connects, and passes the file path to
 * StartDownloadParameters. That method can load a personality model on the same connection, then
 * gets a download model, attaches one handler to its five events and starts it. The static
 * connection must be set by Main first, and the static reset event carries every ending back to
 * the waiting Main.
 */
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using System;
using System.IO.Ports;
using System.Net;
using System.Threading;

namespace DriveDotNetDownloadTxtParameters
{
    class Program
    {
        static IDriveCommunication communication;
        /// <summary>
        /// Starts unsignaled so Main blocks, and nothing here resets it, so one signal from any
        /// ending releases the wait for good.
        /// </summary>
        static ManualResetEvent mre = new ManualResetEvent(false);
       

        static void  Main(string[] args)
        {
            Console.WriteLine("Which communication type do you need? 1. UDP, 2. USB, 3. RS232");
            // Int32.Parse throws on non-numeric input; a number outside 1 to 3 reaches the default
            // case instead.
            int communicationType = Int32.Parse(Console.ReadLine());


            IDriveCommunicationInfo info = null;
            switch (communicationType)
            {
                case 1://UDP

                    Console.WriteLine("Please enter the drive IP address");
                    string driveIP= Console.ReadLine();
                    Console.WriteLine("Please enter the host IP address");
                    string hostIP = Console.ReadLine();

                    // IPAddress.Parse throws a FormatException on malformed text, before any
                    // connection is attempted.
                    info = DriveCommunicationFactory.CreateUDPCommunicationInfo(IPAddress.Parse(driveIP), IPAddress.Parse(hostIP));

                    Console.WriteLine("Established UDP communication for IP address " + driveIP + ", host IP address: " + hostIP);
                    break;
                case 2:

                    Console.WriteLine("Please enter COM port name");
                    string COMport = Console.ReadLine();

                    info = DriveCommunicationFactory.CreateUSBCommunicationInfo(COMport);

                    Console.WriteLine("Established USB communication for COM port " + COMport);
                    break;
                case 3:

                    Console.WriteLine("Please enter COM port name");
                     // Assigns the variable declared in case 2, since all switch sections share
                     // one scope and it cannot be declared again.
                     COMport = Console.ReadLine();
                    Console.WriteLine("Please enter baud rate");
                    uint baudRate =  UInt32.Parse(Console.ReadLine());
                    // Parity is fixed to none; only the port and the baud rate come from input,
                    // and UInt32.Parse rejects negative numbers.
                    info = DriveCommunicationFactory.CreateRS232CommunicationInfo(COMport, baudRate , Parity.None);

                    Console.WriteLine("Established RS232 communication for COM port " + COMport + " and baud rate " + baudRate);
                    break;
                default:
                    // Returns before any connection exists, so Main never reaches the wait.
                    Console.WriteLine("Unknown communication type " + communicationType); return;
            }
           

            communication = DriveCommunicationFactory.CreateCommunication(info);
                                
            IDriveErrorObject error;
            // On failure, error holds the reason and Main returns without starting a download or
            // waiting.
            if (!communication.Connect(out error))
            {
                Console.WriteLine(error); return;
            }

            Console.WriteLine("Please enter Parameters file path:");
            string filePath = Console.ReadLine();
            
            StartDownloadParameters(filePath);

            // Blocks the main thread until an event handler reports FINISHED, CANCELED or FAILED, or
            // the download could not be set up; the download runs and raises its events while this
            // thread waits.
            mre.WaitOne();
            // Keeps the console open after the outcome is printed, until Enter is pressed.
            Console.ReadLine();
        }

        private static void  StartDownloadParameters(string filePath)
        {
            //Check if need to filter parameters by personality.
            Console.WriteLine("Would you like to filter parameters according to drive personality? 1. Yes, 2. No");
            IDriveErrorObject error;
            // Only the number 1 turns filtering on; for example 2 and 7 both give false, and
            // non-numeric input throws.
            bool filterByPersonality = (Int32.Parse(Console.ReadLine()) == 1);
            DownloadTxtSettings downloadTxtSettings = new DownloadTxtSettings();
            downloadTxtSettings.StopOnError = false;
            if (filterByPersonality)
            {
                downloadTxtSettings.FilterParametersByPersonality = true;
                string personalityFilePath = null;
                Console.WriteLine("Type Personality file path:");
                personalityFilePath = Console.ReadLine();
                // A failed model is only reported: FilterParametersByPersonality stays true and
                // the download is still requested.
                if (communication.CreatePersonalityModel(personalityFilePath, out error))
                    Console.WriteLine("Personality Model was created!");
                else
                {
                    // Failure can come with a null error, so a message without details is printed
                    // for that case.
                    if (error == null)
                        Console.WriteLine("Cannot create Personality Model");
                    else
                        Console.WriteLine("Cannot create Personality Model. " + error.ToString());
                }


            }
            else
                downloadTxtSettings.FilterParametersByPersonality = false;

   
            // A null model or a refused Start means the download could not be set up, and the reason
            // is in error; no event will follow, so the wait in Main is released here.
            IUploadDownloadModel downloadModel = communication.DownloadTxtParameters( filePath, downloadTxtSettings, out error);
            if (downloadModel == null)
            {
                Console.WriteLine(error);
                mre.Set();
            }
            else
            {
                // One handler takes all five events and tells them apart by OperationStatus. It is
                // attached before Start so that events raised during Start also reach it.
                downloadModel.OnStart += EventHandle;
                downloadModel.OnProgress += EventHandle;
                downloadModel.OnFinish += EventHandle;
                downloadModel.OnFailed += EventHandle;
                downloadModel.OnCancel += EventHandle;
                if (!downloadModel.Start(out error))
                {
                    Console.WriteLine(error);
                    mre.Set();
                }
            }
        }

        private static void EventHandle(object sender, EventArgs e)
        {
            IUploadDownloadModel downloadModel = sender as IUploadDownloadModel;
            // The branch follows the model's current status, not which event fired.
            switch (downloadModel.OperationStatus)
            {
                case OPERATION_STATUS.STARTED:
                    Console.WriteLine("Started"); break;
                case OPERATION_STATUS.FINISHED:
                    // Releases the wait in Main so the program can go on to its final ReadLine; so do
                    // CANCELED and FAILED.
                    Console.WriteLine("FINISHED"); mre.Set(); break;
                case OPERATION_STATUS.CANCELED:
                    Console.WriteLine("CANCELED"); mre.Set(); break;
                case OPERATION_STATUS.FAILED:
                    Console.WriteLine("FAILED"); Console.WriteLine(downloadModel.Description); mre.Set(); break;
                case OPERATION_STATUS.IN_PROGRESS:
                    // Prints one dot per progress event, giving a running indicator on one line.
                    Console.Write("."); break;
                default:
                    // Any other status is ignored and does not release Main.
                    break;
            }
        }
    }
}
