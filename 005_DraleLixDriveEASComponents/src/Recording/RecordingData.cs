/*
 * Holds recorded samples as arrays of doubles keyed by integer, starting as an empty dictionary.
 */
using System.Collections.Generic;

namespace DraleLix.Drive.EASComponents.Recording
{
    public class RecordingData
    {
        private Dictionary<int, double[]> _data = new Dictionary<int, double[]>();
        public Dictionary<int, double[]> Data
        {
            get { return _data; }
            // Replaces the whole dictionary; nothing here copies it or rejects null.
            set { _data = value; }
        }

    }
}
