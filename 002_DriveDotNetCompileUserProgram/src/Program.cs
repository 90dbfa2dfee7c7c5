/*
 * Runs a compiler build again and again, each time with one of six setting sets picked at random,
 * up to 50000 times or until the x key is pressed. Each pass creates CompileSettings, rewrites
 * their Windows paths for the current platform, then calls DriveCompiler.Build with
 * OnCompilerResponse as the callback. The static Done flag is shared by the loop and that
 * callback. The loop clears it before a build and waits on it. It is set again right after Build,
 * or for an InProcess result when the callback sees Finished, so one build ends before the next
 * starts.
 */
using System;
using System.IO;
using DraleLix.Drive.EASComponents.DriveCompiler;
using System.Threading;

namespace DriveDotNetCompileUserProgram
{
    class Program
    {
        /// <summary>
        /// Starts true so the first wait in Main passes at once.
        /// </summary>
        private static bool Done = true;
        private static Random random = new Random();

        /// <summary>
        /// Next() is never negative, so Next() % 6 gives 0 to 5. Option 5 has no case of its own
        /// and gets the default settings.
        /// </summary>
        private static readonly int MAX_OPTIONS = 6;

        static void Main(string[] args)
        {
            // Caps an unattended run so it ends on its own.
            int runsLeft = 50000;
            ConsoleKeyInfo key = default(ConsoleKeyInfo);
            // A default ConsoleKeyInfo has KeyChar '\0', so the loop always starts. Only a
            // lowercase 'x' stops it early.
            while (key.KeyChar != 'x' && runsLeft > 0)
            {
                while (!Done) Thread.Sleep(200);

                int option = random.Next() % MAX_OPTIONS;

                CompileSettings settings = CreateSettings(option);
                // Must run after CreateSettings and before Build, so that Build only ever sees the
                // mapped paths.
                MapPaths(settings);
                // Every compiler response is also passed to OnCompilerResponse as it is produced.
                // Only an InProcess result is followed by a Finished response that sets Done again.
                Done = false;
                var res = DriveCompiler.Build(settings, OnCompilerResponse);
                if (res == null || res.Response != ResponseType.InProcess) Done = true;
                // A Warning result prints a closing marker line instead of the result itself. Any
                // other result, null included, is written through Console.WriteLine, and a null
                // result gives an empty line.
                if (res != null && res.Response == ResponseType.Warning)
                {
                    while (!Done) Thread.Sleep(100);
                    Console.WriteLine("Exit Compile ... }");
                }
                else
                {
                    Console.WriteLine(res);
                    Thread.Sleep(200);
                }

                while (!Done) Thread.Sleep(200);

                runsLeft--;
                // KeyAvailable throws when input is redirected, so IsInputRedirected is checked
                // first and short-circuits. ReadKey(true) takes the key without echoing it.
                if (!Console.IsInputRedirected && Console.KeyAvailable) key = Console.ReadKey(true);
            }
        }

        /// <summary>
        /// Each case prints its option number with a label and returns a new settings object.
        /// Options 0 and 1 turn ApplyPersonalityInfo and ForceRecreationOfCompilerFiles off.
        /// Options 2 to 4 and default turn both on. Option 4 matches 3 except for an explicit
        /// DebugMode false, and default matches 3 except for its CompilerFolder. All paths are
        /// written Windows style and only made local by MapPaths.
        /// </summary>
        static CompileSettings CreateSettings(int option)
        {
            switch (option)
            {
                case 0:
                    {
                        Console.WriteLine("# {0} - SimplIQ Compile", option);

                        var settings = new CompileSettings()
                        {
                            ProgramPath = @"..\..\Data\000000.ehl",
                            PersonalityPath = @"..\..\Data\SimplIQ_2.02.09.50 09Aug2012.xml",
                            CompilerFolder = @"c:\temp\compilers\dspcompiler",
                            ApplyPersonalityInfo = false,
                            ForceRecreationOfCompilerFiles = false,
                            ProgramImagePath = @"c:\temp\output\000000.img",
                        };
                        return settings;
                    }
                case 1:
                    {
                        Console.WriteLine("# {0} - SimplIQ Compile", option);

                        var settings = new CompileSettings()
                        {
                            ProgramPath = @"..\..\Data\MoveProject.ehl",
                            PersonalityPath = @"..\..\Data\SimplIQ_2.02.09.50 09Aug2012.xml",
                            CompilerFolder = @"c:\temp\compilers\dspcompiler",
                            ApplyPersonalityInfo = false,
                            ForceRecreationOfCompilerFiles = false,
                            ProgramImagePath = @"c:\temp\output\MoveProject.img",
                        };
                        return settings;
                    }
                case 2:
                    {
                        Console.WriteLine("# {0} - Gold_01.01.04.83 17June2012B02G", option);
                        var settings = new CompileSettings()
                        {
                            ProgramPath = @"..\..\Data\000000.ehl",
                            PersonalityPath = @"..\..\Data\Gold_01.01.04.83 17June2012B02G.xml",
                            CompilerFolder = @"c:\temp\compilers\1",
                            ApplyPersonalityInfo = true,
                            ForceRecreationOfCompilerFiles = true,
                            ProgramImagePath = @"c:\temp\output\000000.img",
                        };
                        return settings;
                    }
                case 3:
                    {
                        Console.WriteLine("# {0} - Gold_01.01.04.83 17June2012B02G", option);
                        var settings = new CompileSettings()
                        {
                            ProgramPath = @"..\..\Data\MoveProject.ehl",
                            PersonalityPath = @"..\..\Data\Gold_01.01.04.83 17June2012B02G.xml",
                            CompilerFolder = @"c:\temp\compilers\1",
                            ApplyPersonalityInfo = true,
                            ForceRecreationOfCompilerFiles = true,
                            ProgramImagePath = @"c:\temp\output\MoveProject.img",
                        };
                        return settings;
                    }
                case 4:
                    {
                        Console.WriteLine("# {0} - Gold_01.01.04.83 17June2012B02G", option);
                        var settings = new CompileSettings()
                        {
                            ProgramPath = @"..\..\Data\MoveProject.ehl",
                            PersonalityPath = @"..\..\Data\Gold_01.01.04.83 17June2012B02G.xml",
                            CompilerFolder = @"c:\temp\compilers\1",
                            ApplyPersonalityInfo = true,
                            ForceRecreationOfCompilerFiles = true,
                            ProgramImagePath = @"c:\temp\output\MoveProject.img",
                            DebugMode = false
                        };
                        return settings;
                    }
                default:
                    {
                        // defaults
                        Console.WriteLine("# {0} - Gold_01.01.04.83 17June2012B02G", option);
                        var settings = new CompileSettings()
                        {
                            ProgramPath = @"..\..\Data\MoveProject.ehl",
                            PersonalityPath = @"..\..\Data\Gold_01.01.04.83 17June2012B02G.xml",
                            CompilerFolder = @"c:\temp\compilers\Default",
                            ApplyPersonalityInfo = true,
                            ForceRecreationOfCompilerFiles = true,
                            ProgramImagePath = @"c:\temp\output\MoveProject.img",
                        };
                        return settings;
                    }
            }
        }

        /// <summary>
        /// The settings hold Windows paths. Where '\' is not the folder separator, it becomes one,
        /// "c:\temp" becomes the system's temporary folder, and a relative path is taken from the
        /// program's folder (bin\Debug, so ..\..\Data is the project's Data folder).
        /// </summary>
        static void MapPaths(CompileSettings settings)
        {
            settings.ProgramPath = LocalPath(settings.ProgramPath);
            settings.PersonalityPath = LocalPath(settings.PersonalityPath);
            settings.CompilerFolder = LocalPath(settings.CompilerFolder);
            settings.ProgramImagePath = LocalPath(settings.ProgramImagePath);
        }

        /// <summary>
        /// On Windows the path is returned unchanged. Elsewhere it is rewritten by one of two
        /// rules. For example, c:\temp\output\000000.img becomes c:/temp/output/000000.img and
        /// then, with a temp path of /tmp/, /tmp/output/000000.img.
        /// </summary>
        static string LocalPath(string path)
        {
            if (Path.DirectorySeparatorChar == '\\')
            {
                return path;
            }
            path = path.Replace('\\', '/');
            // The match ignores case and needs the slash after temp, so C:\TEMP\x is mapped too. A
            // path ending at c:\temp is not mapped and falls through to the relative rule.
            if (path.StartsWith("c:/temp/", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(Path.GetTempPath(), path.Substring("c:/temp/".Length));
            }
            // Any other path is resolved against the program's base folder. With a base of
            // /app/bin/Debug/, ../../Data/MoveProject.ehl resolves to /app/Data/MoveProject.ehl.
            return Path.GetFullPath(path, AppContext.BaseDirectory);
        }

        /// <summary>
        /// Logs each compiler response to the console and the debug output, with errors shown in
        /// red. A Finished response ends the wait in Main.
        /// </summary>
        static void OnCompilerResponse(CompileResponse response)
        {
            // The caller's colour is saved so the finally block restores it, even when formatting
            // or writing throws.
            var color = Console.ForegroundColor;
            try
            {
                if (response.Response == ResponseType.Error)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                }
                // The hh format is a 12-hour clock and FFF drops trailing zeros. For example,
                // 14:05:03.120 prints as 02:05:03.12, followed by >>>Id>>> and the response text.
                string txt = string.Format("{2} >>>{0}>>> {1}", response.Id, response.ToString(), DateTime.Now.ToString("hh:mm:ss.FFF"));
                Console.WriteLine(txt);
                System.Diagnostics.Debug.WriteLine(txt);
                if(response.Response == ResponseType.Finished )
                {
                    Console.WriteLine("finished compiling");
                    // Setting Done releases the wait loops in Main, which then let the next run
                    // begin.
                    Done = true;
                }
            }
            finally
            {
                Console.ForegroundColor = color;
            }
        }
    }
}
