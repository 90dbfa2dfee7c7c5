/*
 * Runs a console session against a drive. It asks for a transport (UDP, USB or RS232), builds the
 * connection info through DriveCommunicationFactory, connects, and can then create a personality
 * model from a file or upload one from the drive. After that it loops forever sending typed
 * command names. The upload runs asynchronously: Main blocks on the shared waitEvent, and the
 * finish, failed and cancel handlers set it. The finish handler builds the personality model from
 * the uploaded file before it releases Main. The communication field is assigned in Main before
 * SendCommand reads it.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;

using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DriveDotNetUploadPersonalityAndSendCommands
{
    class Program
    {
        /// <summary>
        /// Starts unsignaled so that WaitOne blocks. The code here never resets it, and Main waits
        /// on it at most once per run.
        /// </summary>
        private static ManualResetEvent waitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Assigned once in Main from the chosen connection info, then shared with SendCommand for
        /// every command sent.
        /// </summary>
        private static IDriveCommunication communication;
     
        static void Main(string[] args)
        {
            //Enter communication type
            Console.WriteLine("Which communication type do you need? 1. UDP, 2. USB, 3. RS232");
            // Int32.Parse throws FormatException on non-numeric input, which ends the program
            // before any connection is attempted.
            int choice = Int32.Parse(Console.ReadLine());
            // Stays null unless one of the cases below matches the choice.
            IDriveCommunicationInfo info = null;
            switch(choice){
                case 1:
                        {
                            Console.WriteLine("Please enter the drive IP address");
                            string driveIPAddress = Console.ReadLine();
                            Console.WriteLine("Please enter the host IP address");
                            string hostIPAddress = Console.ReadLine();

                            // IPAddress.Parse throws on a malformed address, for example
                            // "192.168.1" with only three parts.
                            info = DriveCommunicationFactory.CreateUDPCommunicationInfo(IPAddress.Parse(driveIPAddress), IPAddress.Parse(hostIPAddress));

                            // Only the info object exists at this point; the actual connection is
                            // attempted after the switch by Connect.
                            Console.WriteLine("Established UDP communication for IP address " + driveIPAddress + ", host IP address: " + hostIPAddress);
                        }
                    break;
                case 2:
                        {
                            Console.WriteLine("Please enter COM port name");
                            string portName = Console.ReadLine();

                            info = DriveCommunicationFactory.CreateUSBCommunicationInfo(portName);
                            Console.WriteLine("Established USB communication for COM port " + portName);
                        }
                    break;
                case 3:
                        {
                            Console.WriteLine("Please enter COM port name");
                            string portName = Console.ReadLine();

                            Console.WriteLine("Please enter baud rate");
                            // UInt32.Parse rejects negative or non-numeric text; typing 115200
                            // gives a baudRate of 115200.
                            uint baudRate = UInt32.Parse(Console.ReadLine());

                            // Parity is fixed to None, and only the port name and baud rate come
                            // from the user.
                            info = DriveCommunicationFactory.CreateRS232CommunicationInfo(portName, baudRate, Parity.None);
                            Console.WriteLine("Established RS232 communication for COM port " + portName + " and baud rate " + baudRate);
                        }
                    break;
            }

            communication = DriveCommunicationFactory.CreateCommunication(info);
            IDriveErrorObject errorObject;
            // Failure is reported through the return value, and errorObject then carries the
            // details that are printed.
            bool success = communication.Connect(out errorObject);
            if (!success)
            {
                Console.WriteLine(errorObject);
            }
            else
            {
                Console.WriteLine("What do you want to do?\n 1. Create personality model from existing file \n 2. Upload Personality from the drive and create personality model \n 3. Skip Personality model creation");
                // The transport choice is no longer needed, so the variable is reused for the
                // action menu.
                choice = Int32.Parse(Console.ReadLine());
                IUploadDownloadModel model = null;
                switch (choice)
                {
                    case 1: //creates Personality model using existing file
                        {
                            string personalityFilePath = null;
                            Console.WriteLine("Type Personality file path:");
                            personalityFilePath = Console.ReadLine();
                            success = communication.CreatePersonalityModel(personalityFilePath, out errorObject);

                            //print results
                            if (success)
                                Console.WriteLine("Personality Model was created!");
                            else
                                if (errorObject == null)
                                    Console.WriteLine("Cannot create Personality Model");
                                else
                                    Console.WriteLine("Cannot create Personality Model. " + errorObject.ToString());
                        }
                        break;
                    case 2: //Uploads Personality from the drive, stores it in file and creates Personality model
                        {
		                    // The uploaded personality is written to Personality.xml in the
		                    // current working directory, and the finish handler later reads that
		                    // path back as StorePath. A null model means the upload could not be
		                    // set up, and errorObject explains why.
		                    model = communication.UploadPersonality(Path.Combine(Environment.CurrentDirectory, "Personality.xml"), out errorObject);
                            if (model == null)
                            {
                                Console.WriteLine("Cannot upload Personality. " + errorObject.ErrorDescription);
                            }
                            else
                            {
                                // These are static handlers, so they reach waitEvent and the
                                // console without holding any reference to this method's locals.
                                model.OnStart += new EventHandler<EventArgs>(model_OnStart);
                                model.OnProgress += new EventHandler<EventArgs>(model_OnProgress);
                                model.OnFinish += new EventHandler<EventArgs>(model_OnFinish);
                                model.OnFailed += new EventHandler<EventArgs>(model_OnFailed);
                                model.OnCancel += new EventHandler<EventArgs>(model_OnCancel);

                                // The handlers are attached before Start so that none of the
                                // upload's events is missed. A refused Start sends no event; otherwise
                                // only the finish, failed or cancel events release the wait below.
                                if (!model.Start(out errorObject))
                                    Console.WriteLine("Cannot upload Personality. " + errorObject.ToString());
                                else
                                    //wait until and we'll have a Personality Model
                                    waitEvent.WaitOne();
                            }
                        }
                        break;
                    case 3: //skips Upload Personality and Personality Model creation, so only diagnostic commands would run in the next step
                        break;
                    // Any choice other than 1, 2 or 3 returns here, so SendCommand never runs.
                    default:
                        return; //got unknown input. exit.
                }


                // Reached after case 1 whether or not the model was created, after case 2 once the
                // wait is released or Start is refused, and directly for case 3.
                SendCommand();
            }
        }

        static void SendCommand()
        {
            string commandName = null;
            // The loop has no exit, so the program keeps prompting until the process is stopped.
            while (true)
            {
                Console.WriteLine("Type a name of command you wish to send");
                commandName = Console.ReadLine();
                string response;
                IDriveErrorObject errorObject;
                // The name is sent as typed with 500 as the last argument. The response and
                // errorObject are read only according to the returned flag.
                bool isSentSuccessfully = communication.SendCommandAnalizeError(commandName, out response, out errorObject, 500);
                if(isSentSuccessfully)
                {
                    Console.WriteLine("[" + commandName + " sent successfully with response] " + response);
                }
                else if(errorObject == null)
                {
                    Console.WriteLine(commandName + " sending failed");
                }
                else{
                    Console.WriteLine(commandName + " sending failed with error " + errorObject.ToString());
                }
            }
        }

        #region Event Handlers
        static void model_OnStart(object sender, EventArgs e)
        {
            Console.WriteLine("Start event");
        }

        static void model_OnProgress(object sender, EventArgs e)
        {
            // A Percent of -1 is treated as indeterminate progress, and each such report is
            // printed on its own new line.
            if ((sender as IUploadDownloadModel).Percent == -1)
                Console.WriteLine("Progress Indeterminate. Status  = " + (sender as IUploadDownloadModel).OperationStatus + " Description  = " + (sender as IUploadDownloadModel).Description);
            else
            {
                // From the second determinate report on, the cursor moves up one row, so the new
                // line overwrites the previous one. For example, 0 prints a line, and 25 then
                // replaces it, leaving a single updating progress line.
                if ((sender as IUploadDownloadModel).Percent > 0) // remove the line in which we print the progress
                    Console.SetCursorPosition(0, Console.CursorTop - 1);
                Console.WriteLine("Progress = " + (sender as IUploadDownloadModel).Percent + " Status  = " + (sender as IUploadDownloadModel).OperationStatus + " Description  = " + (sender as IUploadDownloadModel).Description);
            }

        }

        static void model_OnFinish(object sender, EventArgs e)
        {
            Console.WriteLine("Finish event: Status  = "
                                + (sender as IUploadDownloadModel).OperationStatus);

            IDriveErrorObject errorObject;

            
            // The model is built from the file the upload just stored, through the upload's own
            // Communication. This runs before Set, so Main cannot reach SendCommand while the
            // model is still being created.
            bool success = (sender as IUploadDownloadModel).Communication.CreatePersonalityModel((sender as IUploadDownloadModel).StorePath, out errorObject);
            if (success)
                Console.WriteLine("Personality Model was created!");
            else
                if (errorObject == null)
                    Console.WriteLine("Cannot create Personality Model");
                else
                    Console.WriteLine("Cannot create Personality Model. " + errorObject.ToString());

            // Releases Main from WaitOne only after the model creation attempt above has finished,
            // whatever its result.
            waitEvent.Set();
        }

        static void model_OnFailed(object sender, EventArgs e)
        {
            Console.WriteLine("Failed event: Description=" + (sender as IUploadDownloadModel).Description);
            // A failed upload also releases Main, so it goes on to the command loop without a
            // personality model.
            waitEvent.Set();
        }

        static void model_OnCancel(object sender, EventArgs e)
        {
            Console.WriteLine("Cancel event: Description=" + (sender as IUploadDownloadModel).Description);
            // A cancelled upload releases the wait the same way the failed handler does, again
            // with no model created.
            waitEvent.Set();
        }
        #endregion
    }
}
