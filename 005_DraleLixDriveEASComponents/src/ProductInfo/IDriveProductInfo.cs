namespace DraleLix.Drive.EASComponents.ProductInfo
{
    /// <summary>
    /// What the library knows about the connected drive's product.
    /// </summary>
    public interface IDriveProductInfo
    {
        /// <summary>
        /// The drive's hardware family.
        /// </summary>
        DriveHardwareType HardwareType { get; }

        /// <summary>
        /// True when the drive runs its boot loader instead of its firmware.
        /// </summary>
        bool BootMode { get; }

        /// <summary>
        /// True when PAL data may be downloaded over RS232.
        /// </summary>
        bool IsSupportRs232PalDownload { get; }
    }
}
