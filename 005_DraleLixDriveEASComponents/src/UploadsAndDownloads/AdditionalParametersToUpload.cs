/*
 * Holds two static lists of parameter names with bracketed indices. The lists are mutable and
 * shared, so a change made by any caller is seen by all others.
 */
using System.Collections.Generic;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    internal static class AdditionalParametersToUpload
    {
        internal static List<string> USBAndUDPComParameters = new List<string>
        {"AA[10]", "AA[11]", "AA[12]", "AA[13]", "AA[14]", "AA[30]"};

        internal static List<string> SpecialParameters = new List<string>
        {"PC[1]", "CA[41]", "CA[42]", "CA[43]", "CA[44]", "EA[1]", "RM"};
    }
}
