using System.IO;
using System.Text;

namespace DraleLix.Drive.EASComponents.Properties
{
    /// <summary>
    /// The compiler payload embedded in the library: the compiler, its converter, and their
    /// default headers and settings, each stored as a manifest resource named after this class
    /// plus the file name.
    /// </summary>
    internal static class DriveCompilerFiles
    {
        /// <summary>
        /// The compiler executable, written as DamaCompiler.exe.
        /// </summary>
        internal static byte[] DamaCompiler
        {
            get { return GetBytes("DamaCompiler.sh"); }
        }

        /// <summary>
        /// The syntax converter, written as ConvSyn.exe.
        /// </summary>
        internal static byte[] ConvSyn
        {
            get { return GetBytes("ConvSyn.sh"); }
        }

        internal static string CompilerSetup
        {
            get { return GetText("CompilerSetup.ini"); }
        }

        internal static string LastUpdate
        {
            get { return GetText("LastUpdate.ini"); }
        }

        internal static string Flags
        {
            get { return GetText("Flags.h"); }
        }

        internal static string MenemTab
        {
            get { return GetText("MenemTab.h"); }
        }

        internal static string OpCod
        {
            get { return GetText("OpCod.h"); }
        }

        internal static string Sys_Funcs
        {
            get { return GetText("Sys_Funcs.h"); }
        }

        private static string GetText(string name)
        {
            return Encoding.ASCII.GetString(GetBytes(name));
        }

        private static byte[] GetBytes(string name)
        {
            using (Stream stream = typeof(DriveCompilerFiles).Assembly.GetManifestResourceStream(typeof(DriveCompilerFiles).FullName + "." + name))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
