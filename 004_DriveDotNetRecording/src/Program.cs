/*
 * A console program that asks for a link type and its settings, connects to a drive, uploads the
 * drive's personality file and then runs one recording while the drive makes a short move. Main
 * runs these steps in order, and any step that fails ends the run through ExitProgram. Both the
 * upload and the recording finish in callbacks, and Main blocks on the shared waitEvent until a
 * callback sets it. The upload must come first, because the recording setup reads signal metadata
 * from the personality model that model_OnFinish builds.
 */
using System;
using System.Threading;
using System.Net;
using System.IO;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.Recording;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.DriveCAN;
using System.IO.Ports;

namespace DriveDotNetRecording
{
    class Program
    {
        private static IDriveCommunication communication;
        /// <summary>
        /// Kept in a field so that RecordingComplete can detach itself from the same instance that
        /// PerformRecording created.
        /// </summary>
        private static RecordingOperator recordingOperator;
        /// <summary>
        /// A manual-reset event stays signaled after Set until Reset is called. It serves the
        /// upload wait and then the recording wait, which is why PerformRecording resets it.
        /// </summary>
        private static ManualResetEvent waitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds the upload result. The terminal upload handlers write it before setting waitEvent,
        /// and UploadPersonality returns it once the wait ends.
        /// </summary>
        private static bool status = true;

        static void Main(string[] args)
        {        
            Console.WriteLine("Which communication type do you need? 1. UDP, 2. USB, 3. RS232, 4. CAN (Kvaser)");
                       
            // int.Parse throws on non-numeric input. Any number other than 1–4 is reported and
            // ends the program.
            int commType = int.Parse(Console.ReadLine());            
            IDriveCommunicationInfo commInfo = null;

            switch (commType)
            {
                case 1:
                    Console.WriteLine("Please enter the drive IP address");
                    string driveIPAddress = Console.ReadLine();
                    Console.WriteLine("Please enter the host IP address");
                    string hostIPAddress = Console.ReadLine();

                    commInfo = DriveCommunicationFactory.CreateUDPCommunicationInfo(IPAddress.Parse(driveIPAddress), IPAddress.Parse(hostIPAddress));
                    Console.WriteLine("Established UDP communication for IP address " + driveIPAddress + ", host IP address: " + hostIPAddress);
                    break;

                case 2:
                    Console.WriteLine("Please enter COM port name");
                    string comPortUSB = Console.ReadLine();

                    commInfo = DriveCommunicationFactory.CreateUSBCommunicationInfo(comPortUSB);
                    Console.WriteLine("Established USB communication for COM port " + comPortUSB);
                    break;

                case 3:
                    Console.WriteLine("Please enter COM port name");
                    string comPortRs232 = Console.ReadLine();

                    Console.WriteLine("Please enter baud rate");
                    uint baudRate = uint.Parse(Console.ReadLine());

                    commInfo = DriveCommunicationFactory.CreateRS232CommunicationInfo(comPortRs232, baudRate, Parity.None);
                    Console.WriteLine("Established RS232 communication for COM port " + comPortRs232 + " and baud rate " + baudRate);
                    break;

                case 4:
                    Console.WriteLine("Please enter 1 for Gold, 2 for SimplIQ");
                    uint driveType = uint.Parse(Console.ReadLine());
                                                            
                    // An answer of 2 selects SimplIQ, and any other number, including 1, keeps
                    // DS402.
                    CANNodeType nodeType = CANNodeType.DS402;
                    if (driveType == 2) // SimplIQ
                        nodeType = CANNodeType.SimplIQ;

                    Console.WriteLine("Please enter CAN bus ID");
                    uint busID = uint.Parse(Console.ReadLine());

                    Console.WriteLine("Please enter CAN node ID");
                    ushort nodeID = ushort.Parse(Console.ReadLine());

                    Console.WriteLine("Please enter baud rate");
                    string baudRateKvaser = Console.ReadLine();

                    commInfo = DriveCommunicationFactory.CreateCANKvaserCommunicationInfo(baudRateKvaser, busID, nodeID, nodeType);
                    break;                    

                default:
                    ExitProgram("Unknown communication type " + commType);
                    return;
            }

            communication = DriveCommunicationFactory.CreateCommunication(commInfo);
            IDriveErrorObject error;
            bool success = communication.Connect(out error);
            if (!success)
            {
                ExitProgram(GetErrorDesc(error));
                return;
            }

            success = UploadPersonality(communication);
            if (!success)
            {
                // A failed upload has already printed its reason, so ExitProgram is called without
                // a message.
                ExitProgram();
                return;
            }

            // PerformRecording returns either after the recording worker finishes or at once when
            // setup or motion fails, and both cases end here without error text.
            PerformRecording(communication);
            ExitProgram();
        }
        
        /// <summary>
        /// A non-zero drive ErrorCode takes precedence. Only when it is 0 are the library code and
        /// text reported, so ErrorCode 0 with LibraryErrorCode 5 gives "Library error 5: …".
        /// </summary>
        private static string GetErrorDesc(IDriveErrorObject errorObj)
        {
            if (errorObj.ErrorCode != 0)
                return string.Format("Drive error {0}: {1}", errorObj.ErrorCode, errorObj.ErrorDescription);

            return string.Format("Library error {0}: {1}", errorObj.LibraryErrorCode, errorObj.LibraryErrorDescription);
        }

        /// <summary>
        /// A null message and an empty one both count as success and print the "done" text. Either
        /// branch then waits for a line of input before Main returns.
        /// </summary>
        private static void ExitProgram(string error = null)
        {            
            if (!string.IsNullOrEmpty(error))
                Console.WriteLine("Program failed with error " + error +", press any key to stop");
            else
                Console.WriteLine("Program done, press ENTER to stop");

            Console.ReadLine();
        }

        private static bool UploadPersonality(IDriveCommunication communication)
        {
            IDriveErrorObject error;
            string response;

            // Upload can change the drive RR, it must be disabled first
            bool success = Utils.SendCommand(communication, "RR=-1", out response);
            if (!success)
                return false;

            success = Utils.MotorEnable(communication, false);
            if (!success)
                return false;

            // The personality file is written under a fixed name in the user's temp folder, and
            // OnFinish later reads it back through the model's StorePath.
            string path = Path.Combine(Path.GetTempPath(), "Personality.xml");            

            Console.WriteLine("Uploading personality...");
            // The cast throws InvalidCastException if the communication object does not implement
            // IUploadDownload. A null model means the upload could not be created, and error
            // carries the reason.
            IUploadDownloadModel model = ((IUploadDownload)communication).UploadPersonality(path, out error);

            if (model == null)
            {
                Console.WriteLine("Cannot upload Personality. " + error.ErrorDescription);
                return false;
            }

            // The handlers are attached before Start, so no event that the upload raises is
            // missed.
            model.OnStart += new EventHandler<EventArgs>(model_OnStart);
            model.OnProgress += new EventHandler<EventArgs>(model_OnProgress);
            model.OnFinish += new EventHandler<EventArgs>(model_OnFinish);
            model.OnFailed += new EventHandler<EventArgs>(model_OnFailed);
            model.OnCancel += new EventHandler<EventArgs>(model_OnCancel);

            success = model.Start(out error);
            if (!success)
            {
                Console.WriteLine("Cannot start upload Personality: " + GetErrorDesc(error));
                return false;
            }

            // This blocks until model_OnFinish, model_OnFailed or model_OnCancel sets the event,
            // because OnStart and OnProgress never set it.
            waitEvent.WaitOne();

            return status;
        }

        static void model_OnFailed(object sender, EventArgs e)
        {
            Console.WriteLine("Failed event: Description=" + (sender as IUploadDownloadModel).Description);
            status = false;
            waitEvent.Set();
        }

        static void model_OnCancel(object sender, EventArgs e)
        {
            Console.WriteLine("Cancel event: Description=" + (sender as IUploadDownloadModel).Description);
            status = false;
            waitEvent.Set();
        }

        static void model_OnFinish(object sender, EventArgs e)
        {
            // A finished upload alone does not mean success: status depends on whether a
            // personality model can be built from the stored file.
            Console.WriteLine("Finish event: Status  = " + (sender as IUploadDownloadModel).OperationStatus);

            IDriveErrorObject error;

            if ((sender as IUploadDownloadModel).Communication.CreatePersonalityModel((sender as IUploadDownloadModel).StorePath, out error))
            {
                Console.WriteLine("Personality Model was created!");
                status = true;
            }
            else
            {
                if (error == null)
                    Console.WriteLine("Cannot create Personality Model");
                else
                    Console.WriteLine("Cannot create Personality Model. " + error);

                status = false;
            }

            waitEvent.Set();
        }

        static void model_OnProgress(object sender, EventArgs e)
        {
            // A Percent of -1 marks progress of unknown amount and always prints a fresh line.
            if ((sender as IUploadDownloadModel).Percent == -1)
            {
                Console.WriteLine("Progress Indeterminate. Status  = " + (sender as IUploadDownloadModel).OperationStatus + " Description  = " + (sender as IUploadDownloadModel).Description);
                return;
            }

            // For a positive percentage the cursor moves up one line, so each report overwrites
            // the one before it. For example, 0 starts a line, and then 40 and 80 each rewrite
            // that same line.
            if ((sender as IUploadDownloadModel).Percent > 0) Console.SetCursorPosition(0, Console.CursorTop - 1);
            Console.WriteLine("Progress = " + (sender as IUploadDownloadModel).Percent + " Status  = " + (sender as IUploadDownloadModel).OperationStatus + " Description  = " + (sender as IUploadDownloadModel).Description);
        }

        static void model_OnStart(object sender, EventArgs e)
        {
            Console.WriteLine("Start event");
        }

        private static void PerformRecording(IDriveCommunication communication)
        {            
            recordingOperator = new RecordingOperator(communication);

            // The handler is attached and the event reset before the worker starts, so a worker
            // that ends at once still releases the wait. If setup or motion fails, this returns
            // without waiting; the recording worker may already be running.
            recordingOperator.RecordingCompleteEvent += RecordingComplete;
            waitEvent.Reset();
            if (!recordingOperator.StartRecording())
                return;
            
            // Wait for completion
            waitEvent.WaitOne();
        }

        private static void RecordingComplete(object sender, EventArgs args)
        {
            // The handler removes itself before releasing Main, so a later completion from the
            // same operator would not set waitEvent again.
            recordingOperator.RecordingCompleteEvent -= RecordingComplete;
            waitEvent.Set();
        }
    }
}
