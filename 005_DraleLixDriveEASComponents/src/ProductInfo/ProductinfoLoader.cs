using System;

namespace DraleLix.Drive.EASComponents.ProductInfo
{
    /// <summary>
    /// Reads the product info of a connected drive.
    /// </summary>
    public static class ProductinfoLoader
    {
        /// <summary>
        /// Firmware-version query; its value names the hardware family.
        /// </summary>
        private const string VERSION_COMMAND = "VR";
        private const int VERSION_TIMEOUT = 2000;

        /// <summary>
        /// Sends VR once and reads its value as "&lt;Family&gt; &lt;version&gt;[ Boot]", e.g.
        /// "Titan 01.01.16.00" or "Gold 01.01.16.00 Boot". The family word picks the hardware type
        /// (Titan, SimplIQ, anything else Gold, case-insensitive) and the word "Boot" marks boot
        /// mode. This is the one place that decides the format; the stand-in drive answers VR the
        /// same way. Never returns null: on failure it gives Gold, not in boot mode, and sets the
        /// matching flag in errors. Must not read communication.ProductInfo (that calls this).
        /// </summary>
        public static IDriveProductInfo GetProductInfo(IDriveCommunication communication, out ProductInfoLoadErrors errors)
        {
            errors = ProductInfoLoadErrors.None;

            string response;
            IDriveErrorObject errorObj;
            if (!communication.SendCommandAnalizeError(VERSION_COMMAND, out response, out errorObj, VERSION_TIMEOUT))
            {
                errors |= ProductInfoLoadErrors.VersionNotRead;
                return new DriveProductInfo(DriveHardwareType.Gold, false);
            }

            string[] words = response.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            DriveHardwareType hardwareType = DriveHardwareType.Gold;
            if (words.Length > 0 && string.Equals(words[0], "Titan", StringComparison.OrdinalIgnoreCase))
            {
                hardwareType = DriveHardwareType.Titan;
            }
            else if (words.Length > 0 && string.Equals(words[0], "SimplIQ", StringComparison.OrdinalIgnoreCase))
            {
                hardwareType = DriveHardwareType.SimplIQ;
            }
            else if (words.Length == 0 || !string.Equals(words[0], "Gold", StringComparison.OrdinalIgnoreCase))
            {
                errors |= ProductInfoLoadErrors.UnknownHardwareType;
            }

            bool bootMode = false;
            foreach (string word in words)
            {
                if (string.Equals(word, "Boot", StringComparison.OrdinalIgnoreCase))
                {
                    bootMode = true;
                }
            }

            return new DriveProductInfo(hardwareType, bootMode);
        }
    }
}
