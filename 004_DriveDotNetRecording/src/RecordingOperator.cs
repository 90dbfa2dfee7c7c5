/*
 * Builds a recording of three drive signals, starts it, and then moves the drive so the recording
 * captures the motion. StartRecording runs the steps in order: SetupRecording reads the drive
 * sample time and the user's trigger choice, the recorder object is configured and started, a
 * BackgroundWorker begins polling, and BeginMotion sends the move commands. The worker and
 * StartRecording share _recordingObj. The worker polls its status every 500 ms and uploads the
 * data on completion. When it finishes, RecordingCompleteEvent is raised whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.Personality;
using DraleLix.Drive.EASComponents.Recording;

namespace DriveDotNetRecording
{
    public class RecordingOperator
    {
        private IDriveCommunication _communication;
        /// <summary>
        /// Obtained in StartRecording and then used from the worker thread for status polling and
        /// data upload.
        /// </summary>
        private IDriveRecording _recordingObj;
        
        /// <summary>
        /// This is a public delegate field rather than an event, so callers can assign, clear or
        /// invoke it directly. RecordingComplete raises it with this operator as the sender.
        /// </summary>
        public EventHandler RecordingCompleteEvent; 
       
        /// <summary>
        /// The worker is created on the first StartRecording and reused after that. Its handlers
        /// are attached only once, so a second run does not call them twice.
        /// </summary>
        private BackgroundWorker _recWaiting = null;
        /// <summary>
        /// The worker fills this after a completed recording. It is not assigned when the recording
        /// stops or an exception is caught.
        /// </summary>
        private RecordingData _recordingData = null;
        
        public RecordingOperator(IDriveCommunication communication)
        {
            _communication = communication;
        }

        public RecordingSetup SetupRecording()
        {
            // Start recording setup will build a recording setup with:
            // 1. Trigger - selected by the user
            // 2. Recording length of 2000
            // 3. Recording resolution of 4
            // 4. Signals: Actual Position (1), Actual Velocity (2), Actual Direct Current (10)
            Console.WriteLine("Building recording setup");
            RecordingSetup setup = new RecordingSetup();

            // Get drive sampling time.
            string response;
            // The drive's reply to TS is the sample time that the setup and the printed figures
            // are built on. It must parse as an integer, or the setup is abandoned.
            bool success = Utils.SendCommand(_communication, "TS", out response);
            if (!success)
                return null;

            int ts = 0;
            success = int.TryParse(response, out ts);
            if (!success)
            {
                Console.WriteLine(string.Format("Error in TS value ({0})", response));
                return null;
            }

            // Setup rec length and time resolution
            setup.SamplingTime = ts;
            setup.TimeResolution = 4;
            setup.RecordingLength = 2000;
            // Resolution in ms is TimeResolution × TS / 1000, so a TS of 50 gives 4 × 50 / 1000 =
            // 0.2 ms.
            double res = setup.TimeResolution * ts / 1000.0;
            Console.WriteLine(string.Format("Drive TS = {0} usec, recording resolution = {1} msec and recording time = {2} sec", ts, res, setup.RecordingDuration / 1000000.0));

            TriggerSetup trigger = new TriggerSetup();
            trigger.TriggerMode = TriggerMode.Single;
            Console.WriteLine("Please select trigger type: 1. Immediate, 2. Begin Motion (10% delay), 3. Velocity Rising Edge on 500 (15% delay)");
            // int.Parse throws on non-numeric input. A number outside 1–3 matches no case, so the
            // trigger keeps only TriggerMode.Single and the TriggerSetup defaults.
            switch(int.Parse(Console.ReadLine()))
            {
                case 1:
                    trigger.SetupType = TriggerSetupType.Immediate;
                    break;

                case 2:
                    trigger.SetupType = TriggerSetupType.BeginMotion;
                    trigger.Delay = 10;
                    break;

                case 3:
                    trigger.SetupType = TriggerSetupType.Signal;
                    // The trigger watches the same velocity entry that is also added to the
                    // recorded signals below. PersonalityModel must already exist, and the earlier
                    // personality upload provides it.
                    trigger.TriggerSignal = _communication.PersonalityModel.SignalsMetaData[2]; // Velocity
                    trigger.Delay = 15;                    
                    trigger.SlopeType = TriggerSlope.Rising;
                    trigger.High = 500;
                    break;
            }

            setup.TriggerSetup = trigger;            
            
            RecordingSignalSetup signalData = _communication.PersonalityModel.SignalsMetaData[1]; // Actual Position
            setup.SignalData.Add(signalData);
            Console.WriteLine(string.Format("Adding signal {0} ({1}) to recording", signalData.SignalIndex, signalData.Name));

            signalData = _communication.PersonalityModel.SignalsMetaData[2]; // Actual Velocity
            setup.SignalData.Add(signalData);
            Console.WriteLine(string.Format("Adding signal {0} ({1}) to recording", signalData.SignalIndex, signalData.Name));

            signalData = _communication.PersonalityModel.SignalsMetaData[10]; // Actual Direct Current
            setup.SignalData.Add(signalData);
            Console.WriteLine(string.Format("Adding signal {0} ({1}) to recording", signalData.SignalIndex, signalData.Name));            

            return setup;
        }

        public bool StartRecording()
        {
            // Start recording setup will build a recording setup with:
            // 1. Trigger - selected by the user
            // 2. Recording length of 2000
            // 3. Recording resolution of 4
            // 4. Signals: Actual Position (1), Actual Velocity (2), Actual Direct Current (10)
            RecordingSetup setup = SetupRecording();
            if (setup == null)
            {
                Console.WriteLine("Failed to setup recording, aborting");
                return false;
            }

            // A false result from ConfigureRecording returns without a message, while exceptions
            // from it are caught and printed. In either case no worker is started.
            _recordingObj = _communication.GetRecordingObject();            
            try
            {
                if (!_recordingObj.ConfigureRecording(setup))
                    return false;
            }
            catch (RecorderAPIException ex)
            {
                Console.WriteLine("Failed to setup recording, aborting. Got Exception " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to setup recording, aborting. Got Exception " + ex.Message);
                return false;
            }            

            // Start recording
            if (!_recordingObj.StartRecording())
            {
                Console.WriteLine("Failed to start recording, aborting");
                return false;
            }

            // The worker starts only after the recorder is running, so it never polls an unstarted
            // recording. BeginMotion then runs on this thread while the worker polls.
            InitRecordingWorker();

            // Start move to verify the recording works. Note that since we're recording an initiation of motion, the motion must be started from 
            // after recording starts, hence the move starting here.
            return BeginMotion();
        }

        private void InitRecordingWorker()
        {            
            if (_recWaiting == null)
            {
                _recWaiting = new BackgroundWorker();
                _recWaiting.DoWork += new DoWorkEventHandler(WaitForRecordingFinish);
                _recWaiting.WorkerSupportsCancellation = true;
                _recWaiting.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RecordingComplete);
                _recWaiting.WorkerReportsProgress = true;
                _recWaiting.ProgressChanged += new ProgressChangedEventHandler(RecordingProgressChanged);                
            }

            // RunWorkerAsync returns at once and runs WaitForRecordingFinish on a thread-pool
            // thread. It throws InvalidOperationException if the worker is still busy from an
            // earlier run.
            _recWaiting.RunWorkerAsync(this);
        }

        // Create a move that will trigger the recording. The move is started after recording has begun, so we'll capture the actual
        // transition in the recorded data
        private bool BeginMotion()
        {
            // Move driver
            string response;

            // The commands go out strictly in this order, and the first failed send ends the
            // sequence, so later commands are not sent. The motor is enabled through MotorEnable,
            // which waits for the drive to report the new state, before the motion values and BG
            // are sent.
            bool success = Utils.SendCommand(_communication, "PX=0", out response);
            if (!success)
                return false;

            success = Utils.SendCommand(_communication, "UM=5", out response);
            if (!success)
                return false;

            success = Utils.MotorEnable(_communication, true);
            if (!success)
                return false;

            success = Utils.SendCommand(_communication, "AC=1e7", out response);
            if (!success)
                return false;

            success = Utils.SendCommand(_communication, "DC=1e7", out response);
            if (!success)
                return false;

            success = Utils.SendCommand(_communication, "SP=1e5", out response);
            if (!success)
                return false;

            success = Utils.SendCommand(_communication, "PR=1e5", out response);
            if (!success)
                return false;

            success = Utils.SendCommand(_communication, "BG", out response);
            if (!success)
                return false;

            return true;
        }

        private void WaitForRecordingFinish(object sender, DoWorkEventArgs e)
        {
            try
            {
                BackgroundWorker worker = sender as BackgroundWorker;

                // The loop ends normally only on Completed. Stopped returns without uploading, and
                // any other status keeps polling.
                RecordingStatus status = RecordingStatus.WaitingForTrigger;
                do
                {
                    status = _recordingObj.GetRecordingStatus();
                    switch (status)
                    {
                        case RecordingStatus.WaitingForTrigger:
                            Console.WriteLine("Waiting for trigger...");
                            break;

                        case RecordingStatus.InRecording:
                            Console.WriteLine("Recording in progress...");
                            break;

                        case RecordingStatus.Stopped:
                            Console.WriteLine("Recording stopped or error");
                            return;
                    }

                    // The sleep also runs on the pass that reads Completed, so the upload starts
                    // about 500 ms after completion is seen. A recording that never completes or
                    // stops keeps this loop running.
                    Thread.Sleep(500);

                } while (status != RecordingStatus.Completed);

                Console.WriteLine("Recording completed, uploading data...");
                // The uploaded Data is keyed by signal index, and only each key and its array
                // length are printed.
                _recordingData = _recordingObj.UploadRecordingData();
                if (_recordingData != null)
                {
                    Console.WriteLine("Uploading data success");
                    // Print 
                    foreach(KeyValuePair<int, double[]> item in _recordingData.Data)
                    {
                        Console.WriteLine("Signal " + item.Key + " has " + item.Value.Length + " data values");
                    }
                }
                else
                {
                    Console.WriteLine("Uploading data error");
                }
            }
            catch (RecorderAPIException ex)
            {
                // Exceptions are handled inside the worker, so RunWorkerCompleted fires with no
                // Error set, and Program's wait is released even when recording fails.
                Console.WriteLine("Recording failed, Exception received: " + ex.Message);
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Recording failed, Exception received: " + ex.Message);
                return;
            }
        }

        private void RecordingProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// This ignores e, including any error or cancellation, and passes completion on as a plain
        /// event. The null check skips the call when nothing is attached.
        /// </summary>
        public void RecordingComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (RecordingCompleteEvent != null)
                 RecordingCompleteEvent(this, EventArgs.Empty);
        }
    }
}
