namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    public class PalSettings
    {
        /// <summary>
        /// No range check is made on palSection; any int is stored as given.
        /// </summary>
        public PalSettings(HardwareType hardwareType, int palSection)
        {
            HardwareType = hardwareType;
            PalSection = palSection;
        }

        #region Properties

        private HardwareType hardwareType;
        private int palSection;

        /// <summary>
        /// Gets and sets the HardwareType of the Operation
        /// </summary>
        public HardwareType HardwareType
        {
            get { return hardwareType; }
            set { hardwareType = value; }
        }

        /// <summary>
        /// Gets and sets the Pal section of the Operation
        /// </summary>
        public int PalSection
        {
            get { return palSection; }
            set { palSection = value; }
        }
        #endregion
    }

    public class DownloadBinSettings
    {
        #region Settings

        #region LoadToRAM

        private bool _loadToRAM;

        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool LoadToRAM
        {
            get { return _loadToRAM; }
            set { _loadToRAM = value; }
        }

        #endregion

        #endregion
    }

    public class UploadBinSettings
    {
        #region Settings

        #region CreateFoEXml

        private bool _createFoEXml;

        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool CreateFoEXml
        {
            get { return _createFoEXml; }
            set { _createFoEXml = value; }
        }

        #endregion

        #region SaveToFlash
        private bool _saveToFlash;

        /// <summary>
        /// If true the file will be stored to flash else it will be stored to ram only
        /// </summary>
        public bool SaveToFlash
        {
            get { return _saveToFlash; }
            set { _saveToFlash = value; }
        }
        #endregion
        #endregion
    }
}
