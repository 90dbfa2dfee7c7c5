namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// SimplIQ flash sectors written during a firmware download; the value is sent in
    /// clrfls(n). Sector 1 is DSP2 and sector 4 the parameters; the numbers below are chosen here
    /// once: 2 personality, 3 factory program, 5 password (never cleared).
    /// </summary>
    public enum SimplIQFlash_Sectors
    {
        NOT_CLEAR = 0,
        PERSONALITY = 2,
        FACTORY_PROG = 3,
        PASSWORD = 5
    }
}
