using System.Collections.Generic;
using System.IO;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Reads a text parameters file (as UploadParamsTxtWorker writes it) into drive commands, one
    /// per line. Lines are trimmed; empty lines and the '%' header lines are dropped. A missing
    /// file throws.
    /// </summary>
    class ParametersTxtReader
    {
        private readonly List<string> _parameters = new List<string>();

        public ParametersTxtReader(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string command = line.Trim();
                if (command.Length == 0 || command.StartsWith("%"))
                {
                    continue;
                }
                _parameters.Add(command);
            }
        }

        /// <summary>
        /// The commands of the file, in file order
        /// </summary>
        public List<string> Parameters
        {
            get { return _parameters; }
        }
    }
}
