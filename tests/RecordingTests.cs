using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.Recording;
using DriveSimulator;
using Xunit;

namespace DriveTests
{
    /// <summary>
    /// Recording (job 4): the job as program 004 joins it, and the rules the upload rests on
    /// (text BH for Gold/SimplIQ, binary BH[2] for Titan, status bits, trigger codes).
    /// </summary>
    public class RecordingTests
    {
        #region The job

        /// <summary>
        /// 004's flow: personality model, setup (TS, resolution 4, 2000 samples, begin-motion
        /// trigger with 10% delay, signals 1, 2, 10), configure, start, move, poll, upload.
        /// </summary>
        [Theory]
        [InlineData("Gold")]
        [InlineData("Titan")]
        public void RecordsTheMoveAsProgram004DoesAndUploadsIt(string hardware)
        {
            using (StandInDrive drive = new StandInDrive(hardware))
            {
                IDriveCommunication communication = drive.Connect();
                IDriveErrorObject error;
                Assert.True(communication.CreatePersonalityModel(Path.Combine(AppContext.BaseDirectory, "Personality.xml"), out error));
                string ts;
                Assert.True(communication.SendCommandAnalizeError("TS", out ts, out error, 500));

                RecordingSetup setup = new RecordingSetup();
                setup.SamplingTime = int.Parse(ts, CultureInfo.InvariantCulture);
                setup.TimeResolution = 4;
                setup.RecordingLength = 2000;
                setup.TriggerSetup = new TriggerSetup { TriggerMode = TriggerMode.Single, SetupType = TriggerSetupType.BeginMotion, Delay = 10 };
                foreach (int signal in new[] { 1, 2, 10 })
                {
                    setup.SignalData.Add(communication.PersonalityModel.SignalsMetaData[signal]);
                }

                IDriveRecording recording = communication.GetRecordingObject();
                Assert.True(recording.ConfigureRecording(setup));
                Assert.True(recording.StartRecording());
                Assert.Equal(RecordingStatus.WaitingForTrigger, recording.GetRecordingStatus());

                string reply;
                foreach (string command in new[] { "PX=0", "UM=5", "MO=1", "AC=1e7", "DC=1e7", "SP=1e5", "PR=1e5", "BG" })
                {
                    Assert.True(communication.SendCommandAnalizeError(command, out reply, out error, 500), command);
                }
                List<RecordingStatus> seen = new List<RecordingStatus>();
                Stopwatch clock = Stopwatch.StartNew();
                RecordingStatus status;
                do
                {
                    Thread.Sleep(100);
                    status = recording.GetRecordingStatus();
                    seen.Add(status);
                }
                while (status != RecordingStatus.Completed && clock.Elapsed.TotalSeconds < 10);
                Assert.Equal(RecordingStatus.Completed, status);
                Assert.Contains(RecordingStatus.InRecording, seen);

                RecordingData data = recording.UploadRecordingData();

                // Keys are the signal indexes that RV[1..3] hold.
                Assert.Equal(new[] { 1, 2, 10 }, data.Data.Keys.OrderBy(k => k));
                Assert.All(data.Data.Values, values => Assert.Equal(2000, values.Length));
            }
        }

        #endregion

        #region Text upload (Gold, SimplIQ)

        /// <summary>
        /// One text reply: header varType(2) itemSize in hex characters(2) count(4) time
        /// multiplier(4) factor as IEEE single most significant byte first(8), then the items.
        /// </summary>
        [Theory]
        // 16-bit items are signed.
        [InlineData("Gold", "00", "04", "3F800000", "FFFE", -2.0)]
        // 32-bit items are signed, times the factor 0.001.
        [InlineData("Gold", "00", "08", "3A83126F", "FFFFFF9C", -0.1)]
        // varType 1, 32-bit: the item is a float, times the factor (2.0, read most significant byte first).
        [InlineData("Gold", "01", "08", "40000000", "3FC00000", 3.0)]
        // ... except on SimplIQ, which sends that item as a signed integer.
        [InlineData("SimplIQ", "01", "08", "3F800000", "FFFFFFFF", -1.0)]
        // 64-bit items are doubles.
        [InlineData("Gold", "00", "10", "3F800000", "3FF8000000000000", 1.5)]
        // varType 3 is a float stored unscaled.
        [InlineData("Gold", "03", "08", "40000000", "3FC00000", 1.5)]
        public void TextUploadConvertsTheItemAsItsHeaderSays(string hardware, string varType, string itemSize, string factor, string item, double expected)
        {
            using (StandInDrive drive = new StandInDrive(hardware))
            {
                drive.Interpreter.AddCommandHandler(command => command != "BH=1" ? null :
                    DriveInterpreter.Reply(command, varType + itemSize + WindowCount(drive).ToString("X4") + "0004" + factor +
                        string.Concat(Enumerable.Repeat(item, WindowCount(drive)))));

                double[] values = Upload(drive, 150);

                Assert.All(values, value => Assert.Equal(expected, value, 6));
            }
        }

        /// <summary>
        /// Windows of 100 samples (RP[8], RP[9]) fill the signal in order; a reply whose payload
        /// is not count x itemSize long, or that says "Error", is asked for again.
        /// </summary>
        [Fact]
        public void TextUploadAsksAgainForABadReplyAndFillsTheWindowsInOrder()
        {
            using (StandInDrive drive = new StandInDrive("Gold"))
            {
                List<string> windows = new List<string>();
                int requests = 0;
                drive.Interpreter.AddCommandHandler(command =>
                {
                    if (command != "BH=1")
                    {
                        return null;
                    }
                    requests++;
                    int from = (int)Number(drive, "RP", 8);
                    int count = WindowCount(drive);
                    StringBuilder text = new StringBuilder("0008" + count.ToString("X4") + "00043F800000");
                    for (int k = from; k < from + count; k++)
                    {
                        text.Append((-k).ToString("X8"));
                    }
                    switch (requests % 3)
                    {
                        case 1:
                            text.Length -= 8;
                            break;
                        case 2:
                            text.Length -= 8;
                            text.Append("Error000");
                            break;
                        default:
                            windows.Add(from + "-" + (from + count - 1));
                            break;
                    }
                    return DriveInterpreter.Reply(command, text.ToString());
                });

                double[] values = Upload(drive, 250);

                Assert.Equal(new[] { "0-99", "100-199", "200-249" }, windows);
                Assert.Equal(9, requests);
                Assert.Equal(Enumerable.Range(0, 250).Select(k => (double)-k), values);
            }
        }

        #endregion

        #region Binary upload (Titan)

        /// <summary>
        /// One binary reply: echo, a 12-byte little-endian header (varType, bytes per item, Int32
        /// count, Int16 time multiplier, Single factor), the items little-endian, a trailing byte.
        /// Items containing ';' bytes are read by size, not cut.
        /// </summary>
        [Theory]
        [InlineData(0, "FF", 1.0f, -1.0)]
        [InlineData(0, "FEFF", 0.5f, -1.0)]
        [InlineData(0, "3B3B3BBB", 1.0f, -1153746117.0)]
        [InlineData(0, "FEFFFFFFFFFFFFFF", 2.0f, -4.0)]
        [InlineData(1, "0000C03F", 2.0f, 3.0)]
        [InlineData(1, "000000000000F83F", 2.0f, 3.0)]
        public void BinaryUploadConvertsTheItemAsItsHeaderSays(byte varType, string item, float factor, double expected)
        {
            using (StandInDrive drive = new StandInDrive("Titan"))
            {
                byte[] itemBytes = Convert.FromHexString(item);
                List<string> windows = new List<string>();
                drive.Interpreter.AddCommandHandler(command =>
                {
                    if (command != "BH[2]=1")
                    {
                        return null;
                    }
                    int count = WindowCount(drive);
                    windows.Add(Number(drive, "RP", 8) + "-" + Number(drive, "RP", 9));
                    List<byte> bytes = new List<byte> { varType, (byte)itemBytes.Length };
                    bytes.AddRange(BitConverter.GetBytes(count));
                    bytes.AddRange(BitConverter.GetBytes((short)4));
                    bytes.AddRange(BitConverter.GetBytes(factor));
                    for (int k = 0; k < count; k++)
                    {
                        bytes.AddRange(itemBytes);
                    }
                    bytes.Add((byte)';');
                    return command + "\r" + Encoding.Latin1.GetString(bytes.ToArray());
                });

                double[] values = Upload(drive, 700);

                Assert.Equal(new[] { "0-499", "500-699" }, windows);
                Assert.All(values, value => Assert.Equal(expected, value, 6));
            }
        }

        #endregion

        #region Status and trigger

        /// <summary>
        /// The recorder state is bits 16-17 of SR (decimal or 0x hex), whatever the other bits.
        /// </summary>
        [Theory]
        [InlineData("65536", RecordingStatus.WaitingForTrigger)]
        [InlineData("458768", RecordingStatus.InRecording)]
        [InlineData("393232", RecordingStatus.Completed)]
        [InlineData("0x30000", RecordingStatus.InRecording)]
        [InlineData("262160", RecordingStatus.Stopped)]
        public void StatusIsReadFromBits16And17(string sr, RecordingStatus expected)
        {
            using (StandInDrive drive = new StandInDrive("Gold"))
            {
                drive.Interpreter.AddCommandHandler(command => command == "SR" ? DriveInterpreter.Reply(command, sr) : null);
                IDriveCommunication communication = drive.Connect();

                Assert.Equal(expected, communication.GetRecordingObject().GetRecordingStatus());
            }
        }

        /// <summary>
        /// 004's trigger choices reach the drive as the RP[3] codes its recorder acts on:
        /// immediate records at once (RR=2), the velocity trigger (Signal, Rising, level 500,
        /// 15%) waits with its signal in RV[16] and level in RP[4], sent with a decimal point
        /// under a culture whose separator is a comma.
        /// </summary>
        [Theory]
        [InlineData(TriggerSetupType.Immediate, SignalRecorder.TriggerImmediate, RecordingStatus.InRecording)]
        [InlineData(TriggerSetupType.BeginMotion, SignalRecorder.TriggerBegin, RecordingStatus.WaitingForTrigger)]
        [InlineData(TriggerSetupType.Signal, SignalRecorder.TriggerPositive, RecordingStatus.WaitingForTrigger)]
        public void TriggerChoicesReachTheDriveAsItsCodes(TriggerSetupType type, int code, RecordingStatus afterStart)
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            using (StandInDrive drive = new StandInDrive("Gold"))
            {
                IDriveCommunication communication = drive.Connect();
                IDriveErrorObject error;
                Assert.True(communication.CreatePersonalityModel(Path.Combine(AppContext.BaseDirectory, "Personality.xml"), out error));
                RecordingSetup setup = new RecordingSetup { SamplingTime = 50, TimeResolution = 4, RecordingLength = 2000 };
                setup.TriggerSetup = new TriggerSetup { SetupType = type, Delay = 15, SlopeType = TriggerSlope.Rising, High = 500.5,
                    TriggerSignal = communication.PersonalityModel.SignalsMetaData[2] };
                setup.SignalData.Add(communication.PersonalityModel.SignalsMetaData[2]);
                IDriveRecording recording = communication.GetRecordingObject();

                Assert.True(recording.ConfigureRecording(setup));
                Assert.True(recording.StartRecording());

                Assert.Equal((double)code, Number(drive, "RP", 3));
                Assert.Equal(afterStart, recording.GetRecordingStatus());
                if (type == TriggerSetupType.Signal)
                {
                    Assert.Equal(2.0, Number(drive, "RV", 16));
                    Assert.Equal(500.5, Number(drive, "RP", 4));
                    Assert.Equal(15.0, Number(drive, "RP", 2));
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Sets RC=1, RV[1]=1 and RL=length on the drive, then uploads signal 1 through the library.
        /// </summary>
        private static double[] Upload(StandInDrive drive, int length)
        {
            drive.Interpreter.SetNumber("RC", 0, 1);
            drive.Interpreter.SetNumber("RV", 1, 1);
            drive.Interpreter.SetNumber("RL", 0, length);
            IDriveCommunication communication = drive.Connect();
            RecordingData data = communication.GetRecordingObject().UploadRecordingData();
            Assert.Equal(new[] { 1 }, data.Data.Keys);
            Assert.Equal(length, data.Data[1].Length);
            return data.Data[1];
        }

        /// <summary>
        /// Samples RP[8] to RP[9], as many as the library asked for.
        /// </summary>
        private static int WindowCount(StandInDrive drive)
        {
            return (int)(Number(drive, "RP", 9) - Number(drive, "RP", 8)) + 1;
        }

        private static double Number(StandInDrive drive, string name, int index)
        {
            double value;
            Assert.True(drive.Interpreter.TryGetNumber(name, index, out value), name);
            return value;
        }

        #endregion
    }
}
