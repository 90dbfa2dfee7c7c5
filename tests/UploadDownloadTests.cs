using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.DriveCompiler;
using DraleLix.Drive.EASComponents.Personality;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Utils;
using DriveSimulator;
using Xunit;

namespace DriveTests
{
    /// <summary>
    /// The upload and download jobs (personality, text parameters, binary parameters, user
    /// program, PAL, bulk buffers) through the library as its programs and callers join them,
    /// against the stand-in drive.
    /// </summary>
    public class UploadDownloadTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "UploadDownloadTests-" + Guid.NewGuid().ToString("N"));

        public UploadDownloadTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Removes the folder recursively, including everything the test wrote.
            Directory.Delete(_folder, true);
        }

        #region Helpers

        private string PathOf(string name)
        {
            return Path.Combine(_folder, name);
        }

        /// <summary>
        /// Starts the model with the events the programs subscribe and waits for its end; returns
        /// the names of the events raised, in order.
        /// </summary>
        internal static List<string> Run(IUploadDownloadModel model, IDriveErrorObject createError)
        {
            // If the model was not made, the message shows the error from creating it.
            Assert.True(model != null, createError == null ? "no model" : createError.ToString());
            List<string> events = new List<string>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // Handlers run on the job's thread, so the list is locked. They are attached before
            // Start so that no early event is missed.
            model.OnStart += (s, e) => { lock (events) events.Add("Start"); };
            model.OnProgress += (s, e) => { lock (events) events.Add("Progress"); };
            // Finish, Failed and Cancel each end the job, so any of them releases the wait.
            model.OnFinish += (s, e) => { lock (events) events.Add("Finish"); done.Set(); };
            model.OnFailed += (s, e) => { lock (events) events.Add("Failed"); done.Set(); };
            model.OnCancel += (s, e) => { lock (events) events.Add("Cancel"); done.Set(); };
            IDriveErrorObject error;
            Assert.True(model.Start(out error), error == null ? "Start failed" : error.ToString());
            // Fails the test, rather than hanging, when no final event comes within 60 seconds.
            Assert.True(done.Wait(60000), "the job did not end");
            return events;
        }

        private static string Send(IDriveCommunication communication, string command)
        {
            string response;
            IDriveErrorObject error;
            Assert.True(communication.SendCommandAnalizeError(command, out response, out error, 2000), command + ": " + error);
            return response;
        }

        /// <summary>
        /// Uploads the drive's personality (as 008 option 2) and makes the model from it.
        /// </summary>
        private string UploadPersonality(IDriveCommunication communication)
        {
            string path = PathOf("Personality.xml");
            IDriveErrorObject error;
            List<string> events = Run(communication.UploadPersonality(path, out error), error);
            Assert.Equal("Finish", events.Last());
            Assert.True(communication.CreatePersonalityModel(path, out error), error == null ? "" : error.ToString());
            return path;
        }

        /// <summary>
        /// Compiles the program through DriveCompiler.Build as 002 calls it (the personality
        /// applied, the compiler files written anew) with a personality whose headers name the
        /// drive family, as 002's sample personalities do; returns the image's path.
        /// </summary>
        private string Compile(string program, string family)
        {
            string personality = PathOf(family + ".xml");
            File.WriteAllText(personality, "<ROOT><Flags.h>// Flags.h of the sample personality " + family + "</Flags.h>" +
                "<MenemTab.h>m</MenemTab.h><OpCod.h>o</OpCod.h><Sys_Funcs.h>s</Sys_Funcs.h><CompilerSetup.ini>c</CompilerSetup.ini></ROOT>");
            string source = PathOf("MoveProject.ehl");
            File.WriteAllText(source, program);
            var settings = new CompileSettings()
            {
                ProgramPath = source,
                PersonalityPath = personality,
                CompilerFolder = PathOf("compiler"),
                ApplyPersonalityInfo = true,
                ForceRecreationOfCompilerFiles = true,
                ProgramImagePath = PathOf("MoveProject.img"),
            };
            // At least one response from the build must report success.
            Assert.Contains(CompilerTests.Compile(settings, out CompileResponse result), r => r.Response == ResponseType.Success);
            return settings.ProgramImagePath;
        }

        #endregion

        #region Personality (job 7)

        [Theory]
        [InlineData("Gold")]
        [InlineData("Titan")]
        [InlineData("SimplIQ")]
        public void PersonalityUpload_AsIn008_WritesTheDrivesPersonalityAndItsErrorTexts(string hardware)
        {
            using (StandInDrive drive = new StandInDrive(hardware))
            {
                IDriveCommunication communication = drive.Connect();
                string path = PathOf("Personality.xml");
                IDriveErrorObject error;
                List<string> events = Run(communication.UploadPersonality(path, out error), error);

                // Progress may come in any order, but Start must come before every other event.
                Assert.Equal("Start", events.First(e => e != "Progress"));
                Assert.Contains("Progress", events);
                Assert.Equal("Finish", events.Last());
                Assert.True(communication.CreatePersonalityModel(path, out error), error == null ? "" : error.ToString());
                string[] texts = DriveMemory.For(drive.Interpreter).Texts;
                System.Xml.Linq.XElement root = System.Xml.Linq.XDocument.Load(path).Root;
                // The first eight texts in the file must equal the drive's texts.
                for (int i = 0; i < 8; i++)
                {
                    Assert.Equal(texts[i], root.Element(DriveMemory.TextElements[i]).Value);
                }
                // DeviceVersion begins with the hardware name followed by a space.
                Assert.StartsWith(hardware + " ", communication.PersonalityModel.DeviceVersion);
                string response;
                // An unknown command must fail with the drive's error text.
                Assert.False(communication.SendCommandAnalizeError("XX", out response, out error, 2000));
                Assert.Contains("Bad command", error.ToString());
            }
        }

        [Fact]
        public void PersonalityModel_ReadsParametersArraysErrorsAndSignals()
        {
            DrivePersonalityModel model = new DrivePersonalityModel(Path.Combine(AppContext.BaseDirectory, "Personality.xml"));

            DriveParameterModel pl = Assert.IsType<DriveParameterModel>(model.Parameters["PL"]);
            Assert.True(pl.Edit);
            Assert.False(Assert.IsType<DriveParameterModel>(model.Parameters["MO"]).Edit);
            Assert.Equal(4, Assert.IsType<DriveSimpleArray>(model.Parameters["KP"]).Size);
            // KG has 60 elements, so index 59 is its last one.
            Assert.Equal(60, Assert.IsType<DriveSimpleArray>(model.Parameters["KG"]).Size);
            Assert.Equal(typeof(short), Assert.IsType<DriveSimpleArray>(model.Parameters["ET"]).ValueType);
            DriveStructureArray pa = Assert.IsType<DriveStructureArray>(model.Parameters["PA"]);
            Assert.Equal(new[] { "PA[1]", "PA[2]" }, pa.DriveParameters.Select(p => p.Name).ToArray());
            // Exactly one reserved buffer is expected.
            Assert.Single(model.Parameters.Values.OfType<DriveReservedBuffer>());
            Assert.Equal("Bad command", model.Errors[21]);
            Assert.Equal("Value out of range", model.GetErrorDescription(58));
            Assert.Equal(new[] { 1, 2, 10 }, model.SignalsMetaData.Keys.OrderBy(k => k).ToArray());
            Assert.Equal("Velocity", model.SignalsMetaData[2].Name);
        }

        [Fact]
        public void PersonalityModel_WithoutErrorTable_IsRefused()
        {
            string path = PathOf("NoErrors.xml");
            // Only the element name changes and the Name attribute still reads "Text 10". The
            // error table is found by the element, so model creation must fail.
            File.WriteAllText(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Personality.xml"))
                .Replace("<Text_10 Name=\"Text 10\">", "<Text_11 Name=\"Text 10\">").Replace("</Text_10>", "</Text_11>"));
            // Nothing is sent over this link. Reading a personality file needs no drive.
            IDriveCommunication communication = DriveCommunicationFactory.CreateCommunication(
                DriveCommunicationFactory.CreateUDPCommunicationInfo(System.Net.IPAddress.Loopback, System.Net.IPAddress.Loopback, 9));
            IDriveErrorObject error;

            Assert.False(communication.CreatePersonalityModel(path, out error));
            Assert.False(communication.CreatePersonalityModel(PathOf("missing.xml"), out error));
            // A missing file is refused, and the error names the path.
            Assert.Contains("missing.xml", error.ToString());
        }

        #endregion

        #region Text parameters (jobs 1 and 8)

        [Fact]
        public void TxtUpload_AsIn009_WritesTheDrivesValuesWithTheArrayFilters()
        {
            using (StandInDrive drive = new StandInDrive())
            {
                IDriveCommunication communication = drive.Connect();
                communication.PersonalityModel = new DrivePersonalityModel(UploadPersonality(communication));
                // Index 20 lies inside the KG filter range, so it must be written.
                drive.Interpreter.SetNumber("KG", 20, 77);
                drive.Interpreter.SetNumber("PL", 0, 1234);
                UploadTxtSettings settings = new UploadTxtSettings();
                // Both bounds are inclusive: indexes 10 to 50 are 41 entries, matching
                // Enumerable.Range(10, 41) below.
                settings.Filters.Add(new ParametersFilter("KG", ArrayFilterType.UploadFromIndex, 10, 50));
                // Only indexes strictly above 2 are written, so 3, 4 and 5 are expected.
                settings.Filters.Add(new ParametersFilter("ET", ArrayFilterType.UploadIndexesAbove, 2));
                string path = PathOf("parametersTxt.gprm");
                IDriveErrorObject error;

                Assert.Equal("Finish", Run(communication.UploadTxtParameters(path, settings, out error), error).Last());
                string[] lines = File.ReadAllLines(path);
                Assert.Contains("PL=1234", lines);
                Assert.Contains("KG[20]=77", lines);
                Assert.Contains("PA[2]=7", lines);
                Assert.Contains(lines, l => l.StartsWith("% Serial Number: 7001234"));
                Assert.Equal(Enumerable.Range(10, 41).ToArray(), Indexes(lines, "KG"));
                Assert.Equal(new[] { 3, 4, 5 }, Indexes(lines, "ET"));
                // MO is not editable in the personality, so it is left out of the file.
                Assert.DoesNotContain(lines, l => l.StartsWith("MO="));
            }
        }

        private static int[] Indexes(string[] lines, string name)
        {
            // Assumes a two-letter name, so the index starts at character 3: for "KG[20]=77",
            // IndexOf(']') is 5 and Substring(3, 2) gives "20".
            return lines.Where(l => l.StartsWith(name + "[")).Select(l => int.Parse(l.Substring(3, l.IndexOf(']') - 3))).ToArray();
        }

        [Fact]
        public void TxtDownload_AsIn001_SetsTheDriveAndTheFilterDropsWhatThePersonalityDoesNotKnow()
        {
            using (StandInDrive drive = new StandInDrive())
            {
                IDriveCommunication communication = drive.Connect();
                IDriveErrorObject error;
                Assert.True(communication.CreatePersonalityModel(UploadPersonality(communication), out error));
                List<string> sent = new List<string>();
                drive.Interpreter.Trace = (command, reply) => { lock (sent) sent.Add(command); };
                string path = PathOf("download.gprm");
                // The first line is a comment. The five after it are known to the personality, and
                // the last six must never reach the drive.
                File.WriteAllLines(path, new[]
                {
                    "% header", "PL=1500", "KP[1]=21", "KG[12]=44", "PA[2]=8", "ET[0]=4",
                    "XX=3", "KP[9]=1", "KP", "EI", "RS[1]=2", "AA[10]=1"
                });
                DownloadTxtSettings settings = new DownloadTxtSettings();
                settings.FilterParametersByPersonality = true;
                // Lines dropped by the filter must not end the job.
                settings.StopOnError = false;

                Assert.Equal("Finish", Run(communication.DownloadTxtParameters(path, settings, out error), error).Last());
                Assert.Equal("1500", Send(communication, "PL"));
                Assert.Equal("21", Send(communication, "KP[1]"));
                Assert.Equal("44", Send(communication, "KG[12]"));
                Assert.Equal("8", Send(communication, "PA[2]"));
                Assert.Equal("4", Send(communication, "ET[0]"));
                // Drops the other commands the download sends around the assignments. The first
                // five left must be the accepted lines in file order.
                string[] parameterLines = sent.Where(c => !new[] { "sr", "VR", "SV", "LD" }.Contains(c)).ToArray();
                Assert.Equal(new[] { "PL=1500", "KP[1]=21", "KG[12]=44", "PA[2]=8", "ET[0]=4" }, parameterLines.Take(5).ToArray());
                Assert.DoesNotContain("XX=3", sent);
                Assert.DoesNotContain("KP[9]=1", sent);
                Assert.DoesNotContain("KP", sent);
                Assert.DoesNotContain("EI", sent);
                Assert.DoesNotContain("RS[1]=2", sent);
                Assert.DoesNotContain("AA[10]=1", sent);
            }
        }

        [Fact]
        public void TxtDownload_WithTheMotorOn_IsRefusedByStartWithTheReasonAndNoEvent()
        {
            using (StandInDrive drive = new StandInDrive())
            {
                IDriveCommunication communication = drive.Connect();
                Send(communication, "MO=1");
                string path = PathOf("download.gprm");
                File.WriteAllLines(path, new[] { "PL=1500" });
                IDriveErrorObject error;
                // Creating the job succeeds. The motor check happens only in Start.
                IUploadDownloadModel model = communication.DownloadTxtParameters(path, new DownloadTxtSettings(), out error);
                int events = 0;
                model.OnStart += (s, e) => events++;
                model.OnFailed += (s, e) => events++;

                Assert.False(model.Start(out error));
                Assert.Equal("Library Error: Motor is enabled, disable motor first", error.ToString());
                // Gives any late event time to arrive before checking that none was raised.
                Thread.Sleep(500);
                Assert.Equal(0, events);
                // Nothing was downloaded, so PL keeps its old value.
                Assert.NotEqual("1500", Send(communication, "PL"));
            }
        }

        #endregion

        #region Binary parameters, program, PAL, bulk buffers (jobs 12-15)

        [Theory]
        [InlineData("Gold")]
        [InlineData("SimplIQ")]
        [InlineData("Titan")]
        public void BinParameters_UploadedThenDownloadedBack_RestoreTheDrivesValues(string hardware)
        {
            using (StandInDrive drive = new StandInDrive(hardware))
            {
                IDriveCommunication communication = drive.Connect();
                drive.Interpreter.SetNumber("PL", 0, 1111);
                // 59 is the last index of the 60-element KG array, and the value is negative so
                // the sign must survive.
                drive.Interpreter.SetNumber("KG", 59, -5);
                string path = PathOf("params.xml");
                IDriveErrorObject error;
                Assert.Equal("Finish", Run(communication.UploadBinParameters(path, new UploadBinSettings(), out error), error).Last());
                Assert.Contains("USER_PARAM_DATA", File.ReadAllText(path));

                // Changes the drive after the upload, so the download has a visible effect to
                // check.
                Send(communication, "PL=2222");
                Send(communication, "KG[59]=6");
                DownloadBinSettings settings = new DownloadBinSettings();
                // The values are read back at once, so they must be loaded into RAM.
                settings.LoadToRAM = true;
                Assert.Equal("Finish", Run(communication.DownloadBinParameters(path, settings, out error), error).Last());

                Assert.Equal("1111", Send(communication, "PL"));
                Assert.Equal("-5", Send(communication, "KG[59]"));
            }
        }

        [Fact]
        public void BinParameters_FileWithWrongLength_IsNotDownloaded()
        {
            using (StandInDrive drive = new StandInDrive())
            {
                IDriveCommunication communication = drive.Connect();
                string path = PathOf("params.xml");
                IDriveErrorObject error;
                Assert.Equal("Finish", Run(communication.UploadBinParameters(path, new UploadBinSettings(), out error), error).Last());
                string text = File.ReadAllText(path);
                int start = text.IndexOf("<DATA_LENGTH>") + "<DATA_LENGTH>".Length;
                // Puts a "1" in front of the declared length, so a value N becomes 1N and no
                // longer matches the data.
                File.WriteAllText(path, text.Substring(0, start) + "1" + text.Substring(start));

                IUploadDownloadModel model = communication.DownloadBinParameters(path, new DownloadBinSettings(), out error);
                Assert.Equal("Failed", Run(model, error).Last());
                Assert.Contains("length", model.Description);
            }
        }

        [Theory]
        [InlineData("Gold")]
        [InlineData("SimplIQ")]
        [InlineData("Titan")]
        public void Program_CompiledDownloadedThenUploaded_GivesBackTheProgramText(string hardware)
        {
            using (StandInDrive drive = new StandInDrive(hardware))
            {
                IDriveCommunication communication = drive.Connect();
                // CRLF and LF lines, no newline at the end, an odd number of stored text bytes.
                const string program = "// Sample user program\r\nfunction main()\r\nPR=10000\nBG\nreturn";
                string imagePath = Compile(program, hardware);
                byte[] image = File.ReadAllBytes(imagePath);
                IDriveErrorObject error;

                Assert.Equal("Finish", Run(communication.DownloadProgram(imagePath, out error), error).Last());
                // The image must lie byte for byte at the program address.
                Assert.Equal(image, DriveMemory.For(drive.Interpreter).Read(DriveMemory.ProgramAddress, image.Length));

                string textPath = PathOf("program.txt");
                IUploadDownloadModel upload = communication.UploadProgram(textPath, out error);
                Assert.Equal("Finish", Run(upload, error).Last());
                // ReadAllText keeps CR and LF as stored, so the mixed line endings and the missing
                // final newline must come back exactly.
                Assert.Equal(program, File.ReadAllText(textPath));
            }
        }

        [Theory]
        [InlineData("Gold")]
        [InlineData("SimplIQ")]
        public void ProgramUpload_WithNoProgramOnTheDrive_ReportsNoneExists(string hardware)
        {
            using (StandInDrive drive = new StandInDrive(hardware))
            {
                IDriveCommunication communication = drive.Connect();
                IDriveErrorObject error;
                IUploadDownloadModel model = communication.UploadProgram(PathOf("program.txt"), out error);

                Assert.Equal("Failed", Run(model, error).Last());
                Assert.Equal("Program is in Release mode or not exist", model.Description);
            }
        }

        [Fact]
        public void BulkBuffer_OnTitan_ComesBackInTheDeclaredTypesAndOrder()
        {
            using (StandInDrive drive = new StandInDrive("Titan"))
            {
                IDriveCommunication communication = drive.Connect();
                Send(communication, "PX=-1234");
                Send(communication, "PL=-7");
                Send(communication, "UM=5");
                object[] results;
                IDriveErrorObject error;

                Assert.True(((DriveCommunication)communication).ReadBulkCommands(BulkBufferNumber.Buffer0, 2000, out results, out error), error == null ? "" : error.ToString());
                // Boxed values compare by type as well as value, so an int read as a long would
                // fail here.
                Assert.Equal(new object[] { -1234, 0, 0f, 0u }, results);
                Assert.True(((DriveCommunication)communication).ReadBulkCommands(BulkBufferNumber.Buffer1, 2000, out results, out error), error == null ? "" : error.ToString());
                Assert.Equal(new object[] { (byte)5, (short)-7, (ushort)50, -1234L, 0d }, results);
            }
        }

        [Fact]
        public void BulkBuffer_WithAnUnknownTypeCode_GivesResponseFormatException()
        {
            using (StandInDrive drive = new StandInDrive("Titan"))
            {
                // Only this query gets the altered reply. Returning null passes every other
                // command on to the normal handling.
                drive.Interpreter.AddCommandHandler(c => c == "WB[24]" ? DriveInterpreter.Reply(c, "\u0004\u0009") : null);
                IDriveCommunication communication = drive.Connect();
                object[] results;
                IDriveErrorObject error;

                Assert.False(((DriveCommunication)communication).ReadBulkCommands((BulkBufferNumber)4, 2000, out results, out error));
                Assert.Equal((int)LibraryErrorCodes.ResponseFormatException, error.LibraryErrorCode);
            }
        }

        #endregion

        #region PAL (job 14): RS232 only

        private string WritePalFile()
        {
            string path = PathOf("pal.xml");
            File.WriteAllText(path,
                "<Root><Version>01.02.03.04</Version>" +
                "<SectionPAL><NumberofPALs>2</NumberofPALs><DescriptionPAL1>Score A</DescriptionPAL1><PAL1>0102030405060708090A</PAL1>" +
                "<DescriptionPAL2>Score B</DescriptionPAL2><PAL2>" + string.Concat(Enumerable.Range(0, 150).Select(i => (i % 256).ToString("X2"))) + "</PAL2></SectionPAL>" +
                "<SectionPALA><NumberofPALs>1</NumberofPALs><DescriptionPAL1>Con A</DescriptionPAL1><PAL1>AABB</PAL1></SectionPALA></Root>");
            return path;
        }

        [Fact]
        public void PalFile_IsReadAndItsSectionReachesAGoldDrive()
        {
            string path = WritePalFile();
            Dictionary<string, List<KeyValuePair<int, string>>> pals;
            string version;
            Assert.True(PalReader.ReadPalFile(path, out pals, out version));
            Assert.Equal("01.02.03.04", version);
            // SectionPAL is keyed as SCORE and SectionPALA as GCONA. The keys are sorted so their
            // order does not matter.
            Assert.Equal(new[] { "GCONA", "SCORE" }, pals.Keys.OrderBy(k => k).ToArray());
            Assert.Equal("Score B", pals["SCORE"].Single(p => p.Key == 2).Value);

            FirmwareSerialTests.WithRs232Drive("Gold", (drive, communication, folder) =>
            {
                IDriveErrorObject error;
                // Picks PAL2 of the SCORE section, the 150-byte one.
                Assert.Equal("Finish", Run(communication.DownloadPal(path, new PalSettings(HardwareType.SCORE, 2), out error), error).Last());
                Assert.Equal(Enumerable.Range(0, 150).Select(i => (byte)i).ToArray(), DriveMemory.For(drive.Interpreter).Pal);
            });
        }

        [Fact]
        public void PalDownload_OnSimplIQ_IsNotSupported()
        {
            string path = WritePalFile();
            FirmwareSerialTests.WithRs232Drive("SimplIQ", (drive, communication, folder) =>
            {
                IDriveErrorObject error;
                // On SimplIQ the job is refused when it is created, before any Start.
                Assert.Throws<NotSupportedException>(() => communication.DownloadPal(path, new PalSettings(HardwareType.SCORE, 1), out error));
            });
        }

        #endregion

        #region Text and packet rules

        [Fact]
        public void PersonalityModel_WithAPreprocessorLineFirst_ReadsItsParametersAndLongLongTypes()
        {
            string path = PathOf("Personality.xml");
            // Puts a preprocessor line and a comment before the struct, plus a long long member.
            // Both must be skipped or parsed without moving the other parameters.
            File.WriteAllText(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Personality.xml")).Replace(
                "\"version.h\">typedef struct CUserParameters\n{\n",
                "\"version.h\">#include \"types.h\"\n// Drive parameters\ntypedef struct CUserParameters\n{\nlong long PO; // Code=PO, Help=Position, Group=Motion, View=yes, Edit=yes\n"));
            DrivePersonalityModel model = new DrivePersonalityModel(path);

            Assert.Equal(typeof(long), model.Parameters["PO"].ValueType);
            Assert.Equal(typeof(int), model.Parameters["PL"].ValueType);
            Assert.Equal(4, Assert.IsType<DriveSimpleArray>(model.Parameters["KP"]).Size);
        }

        [Fact]
        public void TxtUpload_StopOnErrorAtADriveError_EndsAsFailed()
        {
            using (StandInDrive drive = new StandInDrive())
            {
                IDriveCommunication communication = drive.Connect();
                IDriveErrorObject error;
                Assert.True(communication.CreatePersonalityModel(Path.Combine(AppContext.BaseDirectory, "Personality.xml"), out error));
                // Only KP[2] fails, with a bad-index error.
                drive.Interpreter.AddCommandHandler(c => c == "KP[2]" ? DriveInterpreter.ErrorReply(c, DriveInterpreter.ErrorBadIndex) : null);
                UploadTxtSettings settings = new UploadTxtSettings();
                settings.StopOnError = true;
                IUploadDownloadModel model = communication.UploadTxtParameters(PathOf("parametersTxt.gprm"), settings, out error);

                Assert.Equal("Failed", Run(model, error).Last());
                // The description names the parameter that failed.
                Assert.Contains("KP[2]", model.Description);
            }
        }

        [Fact]
        public void FoeParametersFile_TakesEachParameterFromItsOwnBytes()
        {
            // 80 ints, 100 to 179, four bytes each with the machine's byte order. KP_1 must read
            // 103, the fourth value, so each parameter is taken from its own offset and not from
            // the start of the data.
            byte[] data = Enumerable.Range(100, 80).SelectMany(i => BitConverter.GetBytes(i)).ToArray();
            new ParametersBinWriter(PathOf("params.xml"), data, "1.0", DriveHardwareType.Gold).WriteFoEParametersFile(
                new DrivePersonalityModel(Path.Combine(AppContext.BaseDirectory, "Personality.xml")), "0");
            // The FoE file is written next to the given path, named FoePrm plus the given file
            // name.
            System.Xml.Linq.XElement commands = System.Xml.Linq.XDocument.Load(PathOf("FoePrmparams.xml")).Root.Element("Command");

            Assert.Equal("100", commands.Element("PL_1").Element("Value").Value);
            Assert.Equal("103", commands.Element("KP_1").Element("Value").Value);
        }

        [Fact]
        public void ChangePercentAndDescription_WithTheSameText_StillReportsTheNewPercent()
        {
            UploadDownloadModel model = new UploadDownloadModel(OPERATION_TYPE.UPLOAD_TXT_PARAMS, null);
            int events = 0;
            model.OnProgress += (s, e) => events++;
            // The description stays the same while the percent changes. Each call must still raise
            // progress.
            model.ChangePercentAndDescription(10, "Writing");
            model.ChangePercentAndDescription(50, "Writing");

            Assert.Equal(2, events);
            Assert.Equal(50, model.Percent);
        }

        [Theory]
        [InlineData("a,,b", "a||b")]
        [InlineData("a,\"x,y\",b", "a|\"x,y\"|b")]
        public void SplitWithComments_SplitsAtEveryDelimiterOutsideComments(string text, string pieces)
        {
            // An empty field stays as an empty piece, and a delimiter inside quotes does not
            // split.
            Assert.Equal(pieces.Split('|'), text.SplitWithComments(',', '"'));
        }

        [Fact]
        public void StringHelpers_KeepTheLastCharacter()
        {
            Assert.Equal("abc", "x(abc)y".Middle('(', ')'));
            // A one-character middle just before the closing mark is kept.
            Assert.Equal("a", "(a)".Middle('(', ')'));
            Assert.Equal("abc", "[abc][d]".GetSerialElement('[', ']'));
            // Empty brackets give an empty string.
            Assert.Equal("", "[]".GetSerialElement('[', ']'));
            // A trailing delimiter is counted too.
            Assert.Equal(2, "a,b,".CharacterCount(','));
        }

        [Fact]
        public void HexToDecimal_TakesALowercaseHSuffix()
        {
            // 0x25 is 2 * 16 + 5 = 37.
            Assert.Equal(37u, StringConverter.HexToDecimal("25h"));
        }

        #endregion
    }
}
