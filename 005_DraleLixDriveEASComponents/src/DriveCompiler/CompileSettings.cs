/*
 * Carries the options for one compile run: program, personality and image paths, target and
 * compiler folders, entry point and flags, with defaults set in the constructor. Each instance
 * takes a sequence number from a static counter shared by all instances. ToString dumps most
 * options as a framed, tab-indented block for logging.
 */
using System.Text;

namespace DraleLix.Drive.EASComponents.DriveCompiler
{
    public class CompileSettings
    {
        /// <summary>
        /// Next value handed to Num, starting at 0, so the first instance gets 0 and the second
        /// gets 1.
        /// </summary>
        static int _num;
        static CompileSettings()
        {
            _num = 0;
        }

        public CompileSettings()
        {
            EntryPoint = "main";
            DebugMode = true;
            ApplyPersonalityInfo = false;
            ForceRecreationOfCompilerFiles = true;
            // ProgramImagePath defaults to empty, while the other path and folder properties stay
            // null until set.
            ProgramImagePath = string.Empty;
            // Post-increment: Num takes the current counter value, then the counter advances.
            Num = _num++;
            CreatedUseLock = false;
            Verbose = false;
        }

        public string ProgramPath { get; set; }
        public string PersonalityPath { get; set; }
        public string ProgramImagePath { get; set; }
        public bool DebugMode { get; set; }
        public string EntryPoint { get; set; }
        public string TargetFolder { get; set; }
        public string CompilerFolder { get; set; }
        public bool ApplyPersonalityInfo { get; set; }
        public bool ForceRecreationOfCompilerFiles { get; set; }
        public string Tag { get; set; }
        public bool Verbose { get; set; }
        public int Num { get; private set; }
        public bool CreatedUseLock { get; set; }

        /// <summary>
        /// Tag, Verbose, TargetFolder, Num and CreatedUseLock are not part of this dump.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("=======================================\n");
            sb.AppendFormat("CompileSettings\n");
            sb.AppendFormat("\tProgramPath                    {0}\n", ProgramPath);
            sb.AppendFormat("\tProgramImagePath               {0}\n", ProgramImagePath);
            sb.AppendFormat("\tDebugMode                      {0}\n", DebugMode);
            sb.AppendFormat("\tEntryPoint                     {0}\n", EntryPoint);
            sb.AppendFormat("\tCompilerFolder                 {0}\n", CompilerFolder);
            sb.AppendFormat("\tPersonalityPath                {0}\n", PersonalityPath);
            sb.AppendFormat("\tApplyPersonalityInfo           {0}\n", ApplyPersonalityInfo);
            sb.AppendFormat("\tForceRecreationOfCompilerFiles {0}\n", ForceRecreationOfCompilerFiles);
            sb.AppendFormat("=======================================\n");
            return sb.ToString();
        }
    }
}
