using System;
using System.IO;
using System.Reflection;
using System.Threading;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.Recording;
using DriveDotNetRecording;
using Xunit;

namespace DriveTests
{
    /// <summary>
    /// The programs' own code (001, 004) run on typed input, as a user runs them. The cases share
    /// the console, so they stay in this one class.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// 001: a drive that stops answering fails the download; the FAILED event ends the wait,
        /// so the program returns instead of hanging.
        /// </summary>
        [Fact]
        public void Program001_EndsWhenTheDownloadFails()
        {
            string file = Path.Combine(Path.GetTempPath(), "ProgramTests-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "PL=1500\n");
            try
            {
                using (CommunicationTests.RawUdpDrive raw = new CommunicationTests.RawUdpDrive(5001))
                {
                    raw.Replies["VR"] = new[] { "VR\rGold 01.01.16.00;" };
                    raw.Replies["sr"] = new[] { "sr\r0;" };
                    MethodInfo main = Type.GetType("DriveDotNetDownloadTxtParameters.Program, DriveDotNetDownloadTxtParameters")
                        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                    StringWriter output = new StringWriter();
                    Console.SetIn(new StringReader("1\n127.0.0.1\n127.0.0.1\n" + file + "\n2\n"));
                    Console.SetOut(output);
                    Thread program = new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
                    program.Start();

                    Assert.True(program.Join(30000), "001 did not end: " + output);
                    Assert.True(output.ToString().Contains("FAILED"), output.ToString());
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// 004's trigger choice 3, a velocity rising edge, triggers on signal 2 (velocity).
        /// </summary>
        [Fact]
        public void Program004_VelocityTriggerUsesTheVelocitySignal()
        {
            using (StandInDrive drive = new StandInDrive("Gold"))
            {
                IDriveCommunication communication = drive.Connect();
                IDriveErrorObject error;
                Assert.True(communication.CreatePersonalityModel(Path.Combine(AppContext.BaseDirectory, "Personality.xml"), out error));
                Console.SetIn(new StringReader("3\n"));

                RecordingSetup setup = new RecordingOperator(communication).SetupRecording();

                Assert.Equal(2, setup.TriggerSetup.TriggerSignal.SignalIndex);
            }
        }

        /// <summary>
        /// 004: a motor whose SO never follows MO within the 10 s of polling is not reported on.
        /// </summary>
        [Fact]
        public void Program004_MotorEnableFailsWhenSONeverFollows()
        {
            using (CommunicationTests.RawUdpDrive raw = new CommunicationTests.RawUdpDrive())
            {
                raw.Replies["MO"] = new[] { "MO\r0;" };
                raw.Replies["MO=1"] = new[] { "MO=1\r;" };
                raw.Replies["SO"] = new[] { "SO\r0;" };

                Assert.False(Utils.MotorEnable(raw.Connect(), true));
            }
        }
    }
}
