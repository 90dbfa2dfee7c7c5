/*
 * Runs DriveCompiler.Build against compiler folders under a per-instance temp root and checks the
 * responses it reports through its callback. Compile starts a build, keeps every non-Progress
 * response, and waits for Finished. InstallCompiler replaces the real compiler with a shell script
 * that copies chosen status lines into CompileStat.txt and writes a 48-byte CompileCode.img. Tests
 * can then fix exactly which Pass, Warning, Info, Error, Fail or unknown lines Build has to turn
 * into responses. xUnit makes a new instance for each test and calls Dispose afterwards, so no two
 * tests share a folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DraleLix.Drive.EASComponents.DriveCompiler;
using Xunit;

namespace DriveTests
{
    /// <summary>
    /// Job 2: compile a user program through DriveCompiler.Build, and the rules by which the
    /// compiler's CompileStat.txt becomes responses.
    /// </summary>
    public class CompilerTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form is 32 hex digits with no hyphens, so each test instance gets its
        /// own folder name.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "CompilerTests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Every test writes at least one file through WriteFile, so the root exists by now and the
        /// recursive delete removes compiler folders and outputs with it.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void Build_AsProgram002_WritesImageAndReportsPass()
        {
            // Each element is named after a compiler file. With ApplyPersonalityInfo the text of
            // an element becomes that file's content, which the Flags.h check below relies on.
            string personality = WriteFile("Data/personality.xml",
                "<ROOT><Flags.h>// personality flags</Flags.h><MenemTab.h>m</MenemTab.h><OpCod.h>o</OpCod.h>" +
                "<Sys_Funcs.h>s</Sys_Funcs.h><CompilerSetup.ini>c</CompilerSetup.ini></ROOT>");
            // No InstallCompiler here: with ForceRecreationOfCompilerFiles, Build fills the
            // compiler folder itself, and the test expects that to produce CompileCode.img.
            var settings = new CompileSettings()
            {
                ProgramPath = WriteFile("Data/MoveProject.ehl", "function main()\nreturn\n"),
                PersonalityPath = personality,
                CompilerFolder = Path.Combine(_root, "compilers", "1"),
                ApplyPersonalityInfo = true,
                ForceRecreationOfCompilerFiles = true,
                ProgramImagePath = Path.Combine(_root, "output", "MoveProject.img"),
            };

            List<CompileResponse> responses = Compile(settings, out CompileResponse result);

            // Build's own return value only says the build is running; the outcome arrives through
            // the callback.
            Assert.Equal(ResponseType.InProcess, result.Response);
            Assert.Equal(ResponseType.Start, responses.First().Response);
            Assert.Equal(ResponseType.Finished, responses.Last().Response);
            CompileResponse pass = Assert.Single(responses, r => r.Response == ResponseType.Success);
            Assert.StartsWith("Pass 0x", pass.Message);
            Assert.DoesNotContain(responses, r => r.Response == ResponseType.Error);
            // The program image is a byte-for-byte copy of the compiler's CompileCode.img.
            Assert.Equal(File.ReadAllBytes(Path.Combine(settings.CompilerFolder, "CompileCode.img")), File.ReadAllBytes(settings.ProgramImagePath));
            Assert.Equal(48, new FileInfo(Path.ChangeExtension(settings.ProgramImagePath, ".pdb")).Length);
            Assert.Equal("// personality flags", File.ReadAllText(Path.Combine(settings.CompilerFolder, "Flags.h")));
            // The _use file must be gone once the build ends, or the next build on this folder
            // could find it in place.
            Assert.False(File.Exists(Path.Combine(settings.CompilerFolder, "_use")));
        }

        [Fact]
        public void CompileStat_PassWarningAndInfoLines_BecomeResponses()
        {
            // NewSettings turns off recreation of compiler files, so the script that
            // InstallCompiler puts in place is the one that runs.
            var settings = NewSettings("x");
            // Verbose lets Info lines through; the error test shows that an Info line is dropped
            // without it.
            settings.Verbose = true;
            InstallCompiler(settings, "Warning 12 3 Field STATUS is in allocated mode\nInfo 0 0 2 lines\nPass 0x2041\n");

            List<CompileResponse> responses = Compile(settings, out CompileResponse result);

            CompileResponse warning = Assert.Single(responses, r => r.Response == ResponseType.Warning);
            Assert.Equal((12, 3, "Field STATUS is in allocated mode"), (warning.Line, warning.ErrorCode, warning.Message));
            Assert.Contains(responses, r => r.Response == ResponseType.Info && r.Message == "2 lines");
            CompileResponse pass = Assert.Single(responses, r => r.Response == ResponseType.Success);
            // The hex after "Pass" becomes ExtraData: 0x2041 is 8257.
            Assert.Equal(0x2041, pass.ExtraData);
            Assert.True(File.Exists(settings.ProgramImagePath));
        }

        [Fact]
        public void CompileStat_ErrorLineAndFail_AreErrors()
        {
            var settings = NewSettings("x");
            InstallCompiler(settings, "Info 0 0 hidden without Verbose\nError 7 21 Unknown name\nFail\n");

            List<CompileResponse> responses = Compile(settings, out CompileResponse result);

            CompileResponse[] errors = responses.Where(r => r.Response == ResponseType.Error).ToArray();
            Assert.Equal(2, errors.Length);
            Assert.Equal((7, 21, "Unknown name"), (errors[0].Line, errors[0].ErrorCode, errors[0].Message));
            Assert.Equal("Fail", errors[1].Message);
            Assert.DoesNotContain(responses, r => r.Response == ResponseType.Info || r.Response == ResponseType.Success);
            Assert.False(File.Exists(settings.ProgramImagePath));
        }

        [Fact]
        public void CompileStat_UnknownLine_IsSkipped()
        {
            var settings = NewSettings("x");
            InstallCompiler(settings, "DamaCompiler 2.1\nPass 0x2041\n");

            List<CompileResponse> responses = Compile(settings, out CompileResponse result);

            Assert.DoesNotContain(responses, r => r.Response == ResponseType.Error);
            Assert.Single(responses, r => r.Response == ResponseType.Success);
            Assert.True(File.Exists(settings.ProgramImagePath));
        }

        [Fact]
        public void Build_CompilerFilesNotWritten_ReturnsErrorAndReleasesLock()
        {
            var settings = NewSettings("x");
            // A directory sitting where ConvSyn.exe has to be written makes that write fail.
            Directory.CreateDirectory(Path.Combine(settings.CompilerFolder, "ConvSyn.exe"));

            // The failure comes back as Build's return value, so the empty callback is enough and
            // nothing is awaited.
            CompileResponse result = DriveCompiler.Build(settings, r => { });

            Assert.Equal(ResponseType.Error, result.Response);
            Assert.StartsWith("Error Creating Compiler Common files", result.Message);
            Assert.False(File.Exists(Path.Combine(settings.CompilerFolder, "_use")));
        }

        private CompileSettings NewSettings(string program)
        {
            return new CompileSettings()
            {
                ProgramPath = WriteFile("Data/prog.ehl", program),
                CompilerFolder = Path.Combine(_root, "compiler"),
                ForceRecreationOfCompilerFiles = false,
                ProgramImagePath = Path.Combine(_root, "output", "prog.img"),
            };
        }

        /// <summary>
        /// Puts in the compiler folder a compiler that writes the given status lines and a
        /// 48-byte image, whatever program it is given.
        /// </summary>
        private static void InstallCompiler(CompileSettings settings, string stat)
        {
            // The script uses relative paths, so these tests pass only when Build starts the
            // compiler with the compiler folder as its working directory.
            Directory.CreateDirectory(settings.CompilerFolder);
            File.WriteAllText(Path.Combine(settings.CompilerFolder, "stat.in"), stat);
            string exe = Path.Combine(settings.CompilerFolder, "DamaCompiler.exe");
            File.WriteAllText(exe, "#!/bin/sh\ncp stat.in CompileStat.txt\nhead -c 48 /dev/zero > CompileCode.img\n");
            // The user-execute bit is added to the existing mode. This call works only on
            // Unix-like systems, as the sh script does.
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        }

        /// <summary>
        /// Runs Build and collects every response up to Finished.
        /// </summary>
        internal static List<CompileResponse> Compile(CompileSettings settings, out CompileResponse result)
        {
            var responses = new List<CompileResponse>();
            var finished = new ManualResetEventSlim();
            result = DriveCompiler.Build(settings, r =>
            {
                // Progress responses are skipped so that the first and last entries checked by the
                // tests are Start and Finished.
                if (r.Response == ResponseType.Progress)
                {
                    return;
                }
                // The list is locked here and when copied below, so additions from the callback
                // and the copy taken by the test never overlap.
                lock (responses)
                {
                    responses.Add(r);
                }
                if (r.Response == ResponseType.Finished)
                {
                    finished.Set();
                }
            });
            // The wait is bounded at 30 seconds; if it runs out, the failure message shows what
            // Build returned.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(30)), result.ToString());
            lock (responses)
            {
                // A copy is returned, so later callbacks cannot change what the test inspects.
                return responses.ToList();
            }
        }

        private string WriteFile(string relativePath, string text)
        {
            string path = Path.Combine(_root, relativePath);
            // Creates missing parent folders such as Data before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
