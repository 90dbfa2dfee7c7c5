/*
 * Holds the four options the download worker reads: whether communication parameters are retained,
 * whether one refused line ends the run, whether lines are filtered by the drive personality, and
 * whether SV and LD follow the lines.
 */
namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    public class DownloadTxtSettings
    {
        /// <summary>
        /// Any value other than NoRetain makes the worker skip lines starting with PP or AA.
        /// </summary>
        public DownloadComTxtParamsType RetainCommunicationParams
        {
            get
            {
                return _retainCommunicationParams;
            }
            set
            {
                _retainCommunicationParams = value;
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

        public bool FilterParametersByPersonality
        {
            get
            {
                return _filterParametersByPersonality;
            }
            set
            {
                _filterParametersByPersonality = value;
            }
        }

        public bool SaveToFlash
        {
            get
            {
                return _saveToFlash;
            }
            set
            {
                _saveToFlash = value;
            }
        }

        private DownloadComTxtParamsType _retainCommunicationParams;
        private bool _stopOnError;
        private bool _filterParametersByPersonality;
        private bool _saveToFlash;
    }
}
