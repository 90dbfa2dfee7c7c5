namespace DraleLix.Drive.EASComponents.ProductInfo
{
    /// <summary>
    /// Product info of a drive as read by ProductinfoLoader.
    /// </summary>
    public class DriveProductInfo : IDriveProductInfo
    {
        #region Constructor

        /// <summary>
        /// Creates the product info of a drive of the given family and mode.
        /// </summary>
        public DriveProductInfo(DriveHardwareType hardwareType, bool bootMode)
        {
            HardwareType = hardwareType;
            BootMode = bootMode;
        }

        #endregion

        #region IDriveProductInfo Members

        /// <summary>
        /// The drive's hardware family.
        /// </summary>
        public DriveHardwareType HardwareType { get; private set; }

        /// <summary>
        /// True when the drive runs its boot loader instead of its firmware.
        /// </summary>
        public bool BootMode { get; private set; }

        /// <summary>
        /// PAL data may be downloaded over RS232 on Gold drives only.
        /// </summary>
        public bool IsSupportRs232PalDownload
        {
            get { return HardwareType == DriveHardwareType.Gold; }
        }

        #endregion
    }
}
