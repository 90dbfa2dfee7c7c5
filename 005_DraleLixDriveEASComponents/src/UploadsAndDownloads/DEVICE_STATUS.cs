using System;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The device state bits read from AA[1] (hex text) during a firmware download over USB. The
    /// bits are chosen here once: 0x01 the ATMEL part is in boot, 0x02 the ATMEL firmware runs,
    /// 0x04 the DSP firmware runs. A drive running normally reports 0x06, which also matches
    /// ATML_FIRMWARE_DSP_UNDEFINED.
    /// </summary>
    [Flags]
    public enum DEVICE_STATUS : uint
    {
        ATML_BOOT = 0x01,
        ATML_FIRMWARE_DSP_UNDEFINED = 0x02,
        ATML_FIRMWARE_DSP_FIRMWARE = 0x06
    }
}
