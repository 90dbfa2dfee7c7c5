namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The download type sent in bytes 18-19 of the DL init packet. The numbers are chosen here
    /// once (the drive must use the same): 1 boot, 2 DSP firmware, 3 ATMEL firmware, 4 application
    /// parameters, 5 PAL, 6 user program. DOWNLOAD_BOOT is another name for DRIVE_BOOT.
    /// </summary>
    public enum INTERNAL_DOWNLOAD_TYPE
    {
        DRIVE_BOOT = 1,
        DRIVE_FIRMWARE = 2,
        ATMEL_FIRMWARE = 3,
        DRIVE_APPLICATION = 4,
        PAL = 5,
        DOWNLOAD_PROGRAM_SECTOR_DIRECTLY = 6,
        DOWNLOAD_BOOT = DRIVE_BOOT
    }
}
