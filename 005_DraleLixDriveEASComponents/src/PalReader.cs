/*
 * Loads a firmware file through GoldFirmwareReader and turns its four PAL sections (SCORE, GCONA,
 * GCONC, GCONE) into lists of numbered descriptions keyed by section name. If the load fails, both
 * outputs are null and the result is false. Otherwise the version is copied, and only sections
 * whose NumberPal is above zero get a key. Callers must therefore check ContainsKey before reading
 * a section.
 */
using System;
using System.Collections.Generic;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Personality;

namespace DraleLix.Drive.EASComponents
{
    public static class PalReader
    {
        public static bool ReadPalFile(string path, out Dictionary<string, List<KeyValuePair<int,string>>> pals, out string version)
        {
            GoldFirmwareReader goldFirmwareReader = new GoldFirmwareReader(path);
            // Both out parameters must be assigned on every path, so the failure branch sets them
            // to null before returning.
            if (goldFirmwareReader.LoadComplete == false)
            {
                pals = null;
                version = null;
                return false;
            }
            version = goldFirmwareReader.Version;
            pals = new Dictionary<string, List<KeyValuePair<int,string>>>();
            // A section with NumberPal of zero adds no entry at all rather than an empty list.
            if (goldFirmwareReader.SectionPalScore.NumberPal > 0)
            {
                List<KeyValuePair<int,string>> Score = new  List<KeyValuePair<int,string>>();
                for (int i = 0; i < goldFirmwareReader.SectionPalScore.NumberPal; i++)
                {
                    // Numbering is 1-based. With NumberPal 3, the list holds (1,
                    // DescriptionPALs[0]), (2, DescriptionPALs[1]) and (3, DescriptionPALs[2]).
                    Score.Add(new KeyValuePair<int,string>(i+1,goldFirmwareReader.SectionPalScore.DescriptionPALs[i]));
                }
                pals.Add("SCORE", Score);
            }
            if (goldFirmwareReader.SectionPalA.NumberPal > 0)
            {
                List<KeyValuePair<int,string>> GconA = new  List<KeyValuePair<int,string>>();
                for (int i = 0; i < goldFirmwareReader.SectionPalA.NumberPal; i++)
                {
                    GconA.Add(new KeyValuePair<int, string>(i+1, goldFirmwareReader.SectionPalA.DescriptionPALs[i]));
                }
                pals.Add("GCONA", GconA);
            }
            if (goldFirmwareReader.SectionPalC.NumberPal > 0)
            {
                List<KeyValuePair<int,string>> GconC = new  List<KeyValuePair<int,string>>();
                for (int i = 0; i < goldFirmwareReader.SectionPalC.NumberPal; i++)
                {
                    GconC.Add(new KeyValuePair<int, string>(i + 1 , goldFirmwareReader.SectionPalC.DescriptionPALs[i]));
                }
                pals.Add("GCONC", GconC);
            }
            if (goldFirmwareReader.SectionPalE.NumberPal > 0)
            {
                List<KeyValuePair<int, string>> GconE = new List<KeyValuePair<int, string>>();
                for (int i = 0; i < goldFirmwareReader.SectionPalE.NumberPal; i++)
                {
                    GconE.Add(new KeyValuePair<int, string>(i + 1, goldFirmwareReader.SectionPalE.DescriptionPALs[i]));
                }
                pals.Add("GCONE", GconE);
            }
            return true;
        }
    }
}    
