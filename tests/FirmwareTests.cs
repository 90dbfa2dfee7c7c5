/*
 * Builds small firmware files in three formats and runs downloads through IUploadDownloadModel,
 * checking what the drive received. Gold is XML with hex sections, SimplIQ is XML with S-records
 * plus sections at given addresses, and Titan is a raw image led by its table of contents.
 * Download attaches handlers to the model before Start and waits until OnFinish or OnFailed fires.
 * FirmwareTests run over UDP against StandInDrive; FirmwareSerialTests reach it through a PtyPort
 * file in a temp folder. Each test compares what DownloadReceiver and DriveMemory of the drive's
 * interpreter hold with the bytes that went into the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DriveSimulator;
using Xunit;

namespace DriveTests
{
    /// <summary>
    /// Firmware files in the three formats, made small, and a download run as callers run it.
    /// </summary>
    internal static class FirmwareFiles
    {
        /// <summary>
        /// Random bytes.
        /// </summary>
        public static byte[] Image(int length, int seed)
        {
            byte[] data = new byte[length];
            // A fixed seed gives the same bytes on each call, so the expected image can be rebuilt
            // at will.
            new Random(seed).NextBytes(data);
            return data;
        }

        public static string Hex(byte[] data)
        {
            // Two upper-case hex digits per byte: { 0x0A, 0xFF } gives "0AFF".
            return string.Concat(data.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Gold: Root/{Version, Section1 (ATMEL), Section2 (DSP)} as hex text.
        /// </summary>
        public static string Gold(string folder, byte[] dsp)
        {
            string path = Path.Combine(folder, "gold.xml");
            // Section1 is always 40 bytes from seed 9; only Section2, the dsp bytes, is compared
            // after a download.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Root><Version>02.03.04.05</Version><Section1>"
                + Hex(Image(40, 9)) + "</Section1><Section2>" + Hex(dsp) + "</Section2></Root>\n");
            return path;
        }

        public static string SRecord(char type, int address, byte[] data)
        {
            // The count byte covers the two address bytes, the data and the checksum, hence length
            // + 3. The address is written high byte first; 32 bytes at address 64 give 23 00 40.
            List<byte> bytes = new List<byte> { (byte)(data.Length + 3), (byte)(address >> 8), (byte)address };
            bytes.AddRange(data);
            // The checksum is the low byte of the complemented sum of count, address and data. For
            // the header record, 05 + 00 + 00 + 66 + 77 sums to 0xE2, giving 0x1D and
            // "S005000066771D".
            bytes.Add((byte)~bytes.Sum(b => b));
            return "S" + type + Hex(bytes.ToArray());
        }

        /// <summary>
        /// SimplIQ: Root/{Version, DSP1 (S-records), Personality, Factory Address=, Password Address=}.
        /// </summary>
        public static string SimplIQ(string folder, byte[] dsp1, byte[] personality, byte[] factory, byte[] password, bool damaged = false)
        {
            StringBuilder records = new StringBuilder(SRecord('0', 0, Encoding.ASCII.GetBytes("fw")) + "\n");
            // Data goes out in 32-byte S1 records addressed by their offset. 200 bytes give seven
            // records, at 0 through 192, with 8 bytes in the last.
            for (int i = 0; i < dsp1.Length; i += 32)
            {
                string record = SRecord('1', i, dsp1.Skip(i).Take(32).ToArray());
                // At offset 64, the third data record, character 10 is the high digit of the
                // second data byte. It is set to '0', or to '1' when it already was '0', so it
                // always changes.
                if (damaged && i == 64)
                {
                    // One data digit changed: the record checksum no longer fits.
                    record = record.Substring(0, 10) + (record[10] == '0' ? '1' : '0') + record.Substring(11);
                }
                records.Append(record + "\n");
            }
            // The S9 end record has count 3, address 0 and checksum 0xFC: "S9030000FC".
            records.Append(SRecord('9', 0, new byte[0]) + "\n");
            string path = Path.Combine(folder, "simpliq.xml");
            // Personality has no address here, while Factory and Password carry theirs as
            // attributes. The SimplIQ test finds these sections in drive memory at 0, 65536 and
            // 131072.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Root><Version>03.04.05.06</Version><DSP1>\n" + records
                + "</DSP1><Personality>" + Hex(personality) + "</Personality><Factory Address=\"65536\">" + Hex(factory)
                + "</Factory><Password Address=\"131072\">" + Hex(password) + "</Password></Root>\n");
            return path;
        }

        /// <summary>
        /// Titan: a raw image that starts with its Titan_TOC (text 1 at 512, bin 1 after it, no bin 5).
        /// </summary>
        public static byte[] Titan(int length)
        {
            byte[] image = Image(length, 7);
            // The first 512 bytes are zeroed so that only the table fields written below are set
            // in that range.
            Array.Clear(image, 0, 512);
            // Offsets 0 and 4 give text 1 at 512 with 300 bytes. Offsets 120 and 124 give bin 1 at
            // 812 (512 + 300), running to the end of the image, and 0xFFFFFFFF at 128 marks that
            // bin 5 is absent. A 1013-byte image has 201 bytes in bin 1.
            BitConverter.GetBytes(512u).CopyTo(image, 0);
            BitConverter.GetBytes(300u).CopyTo(image, 4);
            BitConverter.GetBytes(812u).CopyTo(image, 120);
            BitConverter.GetBytes((uint)(length - 812)).CopyTo(image, 124);
            BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(image, 128);
            return image;
        }

        public static string NewFolder()
        {
            // Each call makes a new, unique folder; the callers delete it again.
            string folder = Path.Combine(Path.GetTempPath(), "fwtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// DownloadFirmware, Start, and the events until FINISHED or FAILED. Returns the status
        /// and description, and whether OnStart and OnProgress fired.
        /// </summary>
        public static Tuple<OPERATION_STATUS, string, bool, bool> Download(IDriveCommunication communication, string path)
        {
            IDriveErrorObject error;
            IUploadDownloadModel model = communication.DownloadFirmware(path, out error);
            // When no model comes back, the assertion message shows the error text, if there is
            // one.
            Assert.True(model != null, error == null ? "" : error.ToString());
            ManualResetEvent done = new ManualResetEvent(false);
            bool started = false;
            bool progressed = false;
            // The handlers are attached before Start so that no event is missed; a finish and a
            // failure both end the wait.
            model.OnStart += (s, e) => started = true;
            model.OnProgress += (s, e) => progressed = true;
            model.OnFinish += (s, e) => done.Set();
            model.OnFailed += (s, e) => done.Set();
            Assert.True(model.Start(out error), error == null ? "" : error.ToString());
            // The wait is bounded at 60 seconds, so a download that never ends fails the test
            // instead of hanging it.
            Assert.True(done.WaitOne(60000), "no end of the download");
            return Tuple.Create(model.OperationStatus, model.Description, started, progressed);
        }
    }

    /// <summary>
    /// Job 11 over UDP (Titan) and the DL packet rules of CmdBuilder.
    /// </summary>
    public class FirmwareTests
    {
        [Fact]
        public void Titan_DownloadOverUdp_DriveHoldsImage()
        {
            string folder = FirmwareFiles.NewFolder();
            try
            {
                // An odd length: the last packet carries an odd number of bytes.
                byte[] image = FirmwareFiles.Titan(1013);
                // The version text lies inside text 1 (bytes 512 to 811), where the drive takes
                // the version it reports in VR.
                Encoding.ASCII.GetBytes("04.05.06.07").CopyTo(image, 600);
                string path = Path.Combine(folder, "titan.bin");
                File.WriteAllBytes(path, image);
                using (StandInDrive drive = new StandInDrive("Titan"))
                {
                    IDriveCommunication communication = drive.Connect();
                    var result = FirmwareFiles.Download(communication, path);
                    // On failure the model's description becomes the assertion message.
                    Assert.True(result.Item1 == OPERATION_STATUS.FINISHED, result.Item2);
                    Assert.True(result.Item3 && result.Item4);
                    Assert.Equal(image, DownloadReceiver.Of(drive.Interpreter).GetImage(DownloadReceiver.TypeDriveFirmware));
                    // The drive reports the version of the image it received.
                    string version;
                    IDriveErrorObject error;
                    Assert.True(communication.SendCommandAnalizeError("VR", out version, out error, 500));
                    Assert.Equal("Titan 04.05.06.07", version);

                    // An image shorter than its table of contents says is refused at the last packet.
                    File.WriteAllBytes(path, image.Take(900).ToArray());
                    result = FirmwareFiles.Download(communication, path);
                    Assert.Equal(OPERATION_STATUS.FAILED, result.Item1);
                    Assert.Equal("Burning Failure", result.Item2);
                    communication.Disconnect();
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Gold_DownloadOverUdp_NotSupported()
        {
            string folder = FirmwareFiles.NewFolder();
            try
            {
                string path = FirmwareFiles.Gold(folder, FirmwareFiles.Image(100, 1));
                using (StandInDrive drive = new StandInDrive("Gold"))
                {
                    IDriveCommunication communication = drive.Connect();
                    IDriveErrorObject error;
                    // For Gold over UDP, DownloadFirmware throws instead of returning an error
                    // object.
                    Assert.Throws<NotSupportedException>(() => communication.DownloadFirmware(path, out error));
                    communication.Disconnect();
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// Job 11 over RS232 (link 3): Gold and SimplIQ, through a pseudo-terminal of the stand-in drive.
    /// </summary>
    public class FirmwareSerialTests
    {
        /// <summary>
        /// Runs body with a connected RS232 communication (COM8, 115200) to a stand-in drive, or
        /// with usb its USB communication (COM7).
        /// </summary>
        internal static void WithRs232Drive(string hardware, Action<StandInDrive, IDriveCommunication, string> body, bool usb = false)
        {
            string folder = FirmwareFiles.NewFolder();
            string oldFolder = Directory.GetCurrentDirectory();
            try
            {
                using (StandInDrive drive = new StandInDrive(hardware))
                using (PtyPort port = new PtyPort(drive.Interpreter, Path.Combine(folder, usb ? SerialPorts.UsbPortName : SerialPorts.Rs232PortName)))
                {
                    port.Open();
                    IDriveCommunication communication = DriveCommunicationFactory.CreateCommunication(usb
                        ? DriveCommunicationFactory.CreateUSBCommunicationInfo(SerialPorts.UsbPortName)
                        : DriveCommunicationFactory.CreateRS232CommunicationInfo(SerialPorts.Rs232PortName, 115200));
                    IDriveErrorObject error;
                    // The current directory points at the folder only during Connect, so the bare
                    // port name resolves to the port file there. The finally block restores it
                    // even when Connect fails, before the folder is deleted.
                    Directory.SetCurrentDirectory(folder);
                    try
                    {
                        Assert.True(communication.Connect(out error), error == null ? "" : error.ToString());
                    }
                    finally
                    {
                        Directory.SetCurrentDirectory(oldFolder);
                    }
                    try
                    {
                        body(drive, communication, folder);
                    }
                    finally
                    {
                        // The link is disconnected and the port closed before the using blocks
                        // dispose the drive and the folder is removed.
                        communication.Disconnect();
                        port.Close();
                    }
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Gold_DownloadOverRs232_DriveHoldsImage()
        {
            WithRs232Drive("Gold", (drive, communication, folder) =>
            {
                // An odd length: the worker pads the image with one zero byte.
                byte[] dsp = FirmwareFiles.Image(301, 1);
                var result = FirmwareFiles.Download(communication, FirmwareFiles.Gold(folder, dsp));
                Assert.True(result.Item1 == OPERATION_STATUS.FINISHED, result.Item2);
                Assert.True(result.Item3 && result.Item4);
                Assert.Equal(dsp.Concat(new byte[] { 0 }).ToArray(), DownloadReceiver.Of(drive.Interpreter).GetImage(DownloadReceiver.TypeDriveFirmware));
            });
        }

        [Fact]
        public void SimplIQ_DownloadOverRs232_DriveHoldsImages()
        {
            WithRs232Drive("SimplIQ", (drive, communication, folder) =>
            {
                byte[] dsp1 = FirmwareFiles.Image(200, 2);
                byte[] personality = FirmwareFiles.Image(150, 3);
                byte[] factory = FirmwareFiles.Image(60, 4);
                byte[] password = { 1, 2, 3, 4, 5, 6 };
                var result = FirmwareFiles.Download(communication, FirmwareFiles.SimplIQ(folder, dsp1, personality, factory, password));
                Assert.True(result.Item1 == OPERATION_STATUS.FINISHED, result.Item2);
                Assert.True(result.Item3 && result.Item4);
                DownloadReceiver receiver = DownloadReceiver.Of(drive.Interpreter);
                // Each part lands in its own place: DSP1 in the receiver, personality at address
                // 0, factory and password at their attribute addresses. Exactly two sectors are
                // cleared, PERSONALITY first.
                Assert.Equal(dsp1, receiver.Dsp1Image);
                DriveMemory memory = DriveMemory.For(drive.Interpreter);
                Assert.Equal(personality, memory.Read(0, personality.Length));
                Assert.Equal(factory, memory.Read(65536, factory.Length));
                Assert.Equal(password, memory.Read(131072, password.Length));
                Assert.Equal(new[] { (int)SimplIQFlash_Sectors.PERSONALITY, (int)SimplIQFlash_Sectors.FACTORY_PROG }, receiver.ClearedSectors);
            });
        }

        /// <summary>
        /// Gold over USB takes its path from the device status AA[1]; a status that matches no
        /// path fails the download instead of leaving it at STARTED. (The stand-in answers AA[1]
        /// from its plain array, 0, when it is not Gold itself and only its VR says Gold.)
        /// </summary>
        [Fact]
        public void Gold_DownloadOverUsb_WithAnUnknownDeviceStatus_Fails()
        {
            // The trailing true selects the USB port. Only VR is answered by the added handler,
            // with a Gold version, so the library takes the Gold path although the drive is Titan.
            WithRs232Drive("Titan", (drive, communication, folder) =>
            {
                drive.Interpreter.AddCommandHandler(c => c == "VR" ? DriveInterpreter.Reply(c, "Gold 01.01.16.00") : null);
                var result = FirmwareFiles.Download(communication, FirmwareFiles.Gold(folder, FirmwareFiles.Image(100, 1)));
                Assert.Equal(OPERATION_STATUS.FAILED, result.Item1);
                Assert.Equal("Unappropriated device status", result.Item2);
            }, true);
        }

        [Theory]
        [InlineData("Gold", "Failed, the file is corrupted")]
        [InlineData("SimplIQ", "The file is corrupted")]
        public void DamagedFile_Fails(string hardware, string reason)
        {
            WithRs232Drive(hardware, (drive, communication, folder) =>
            {
                string path;
                if (hardware == "Gold")
                {
                    // Cut short.
                    path = FirmwareFiles.Gold(folder, FirmwareFiles.Image(300, 1));
                    string text = File.ReadAllText(path);
                    // Half the text is kept, so the XML ends partway and loses its closing tags.
                    File.WriteAllText(path, text.Substring(0, text.Length / 2));
                }
                else
                {
                    // The three small sections are zero bytes; only the damaged S-record is meant
                    // to stop the download.
                    path = FirmwareFiles.SimplIQ(folder, FirmwareFiles.Image(200, 2), new byte[4], new byte[4], new byte[4], true);
                }
                var result = FirmwareFiles.Download(communication, path);
                Assert.Equal(OPERATION_STATUS.FAILED, result.Item1);
                Assert.Equal(reason, result.Item2);
                // The file is refused before any image reaches the drive, so neither image is set.
                Assert.Null(DownloadReceiver.Of(drive.Interpreter).GetImage(DownloadReceiver.TypeDriveFirmware));
                Assert.Null(DownloadReceiver.Of(drive.Interpreter).Dsp1Image);
            });
        }
    }
}
