/*
 * Holds the upload options: FoE XML output, stopping on a refused parameter, array filters, and a
 * load to RAM before reading.
 */
using System.Collections.Generic;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    public class UploadTxtSettings
    {
        public bool CreateFoEXml
        {
            get
            {
                return _createFoEXml;
            }
            set
            {
                _createFoEXml = value;
            }
        }
        public bool StopOnError
        {
            get
            {
                return _stopOnError;
            }
            set
            {
                _stopOnError = value;
            }
        }

        /// <summary>
        /// There is no setter: the list is created with the settings and is never null, so callers
        /// add filters to it.
        /// </summary>
        public List<ParametersFilter> Filters
        {
            get
            {
                return _paramFilters;
            }
        }

        /// <summary>
        /// When set, the upload worker sends LD first and aborts if it fails.
        /// </summary>
        public bool LoadToRAM
        {
            get { return _loadToRAM; }
            set { _loadToRAM = value; }
        }
        private List<ParametersFilter> _paramFilters = new List<ParametersFilter>();
        private bool _createFoEXml;
        private bool _stopOnError;
        private bool _loadToRAM;
    }
}
