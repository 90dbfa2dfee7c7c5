/*
 * Extracts the program text backup from a binary image and writes it to a text file. WriteProgram
 * deletes any existing file at the path, then reads the section offset and length from header
 * bytes 12 and 16, converting them for SimplIQ images. It rejects a length of zero or all ones. It
 * then decodes the bytes with the Gold or SimplIQ helper, drops filler characters after each
 * newline, trims trailing whitespace and writes the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using DraleLix.Drive.EASComponents.Personality;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    class ProgramWriter
    {
        private string Path;
        private byte[] data;
        public ProgramWriter(string path, byte[] data)
        {
            this.Path = path;
            this.data = data;

        }

        public void WriteProgram(bool isSimpliq)

        {
            if (File.Exists(this.Path))
            {
                File.Delete(this.Path);
            }
            // BitConverter reads these in the machine's byte order. For SimplIQ images the two
            // DataConverter steps are then applied to each value in this order.
            UInt32 textBackupOffset = BitConverter.ToUInt32(data, 12);
            UInt32 textBackupLength = BitConverter.ToUInt32(data, 16);
            if (isSimpliq)
            {
                textBackupOffset = DataConverter.convertBig2LittelEndian(textBackupOffset);
                textBackupOffset = DataConverter.InvertSwap_4(textBackupOffset);
                textBackupLength = DataConverter.convertBig2LittelEndian(textBackupLength);
                textBackupLength = DataConverter.InvertSwap_4(textBackupLength);
            }
            // The exception comes after the old file has already been deleted, so a rejected image
            // leaves no file at the path.
            if (textBackupLength == 0 || textBackupLength == 0xffffffff)
            {
                throw new Exception("Program is in Release mode or not exist");
            }
            //convert the section textBackup to string
            string programContent;
            if (isSimpliq)
            {
                programContent = BinaryToStringSimpliq(textBackupOffset, textBackupLength);
            }
            else
            {
                programContent = BinaryToStringGold(textBackupOffset, textBackupLength);
            }


            //Remove the "Nul" and " " (0x0d)
            int position = -1;
            String ProgramText = String.Empty;
            // After each newline the next two characters (Gold) or the next one (Simpliq) are
            // discarded, so on Gold "a\n\0\0b" becomes "a\nb".
            while ((position = programContent.IndexOf('\n')) != -1)
            {
                ProgramText = ProgramText + programContent.Substring(0, position + 1);
                // The check is on the whole remaining content. When fewer characters remain than
                // Remove needs, it throws and the catch below drops the rest.
                if (programContent.Length < 3)
                {
                    programContent = String.Empty;
                    break;
                }
                try
                {
                    programContent = programContent.Remove(0, position + (isSimpliq ? 2 : 3));   //2 - for Simpliq 3-for Gold
                }
                catch (Exception)
                {

                    programContent = String.Empty;
                    break;

                }
            }
            ProgramText = ProgramText + programContent;
            // Trailing spaces and line breaks are removed before writing.
            ProgramText = ProgramText.TrimEnd();

            TextWriter programWriter = null;
            programWriter = new StreamWriter(this.Path);
            programWriter.Write(ProgramText);
            programWriter.Close();
            return;
        }
        private string BinaryToStringGold(UInt32 TextBackupSegAddr, UInt32 TextBackupSegLeng)	//TextBackupSegment  based on zero

        {
            char temp1, temp2;
            string temp = string.Empty;

            // Decoding starts 82 bytes into the section and stops at offset plus length. Each byte
            // pair is swapped, so stored 'e','H' become "He". With offset 0 and length 87, pairs
            // are read at 82, 84 and 86, giving 6 characters, and the odd-length trim leaves 5.
            for (UInt32 j = TextBackupSegAddr + 82; j < TextBackupSegAddr + TextBackupSegLeng; j += 2)//TextBackupSegment  based on zero, first 8 byte format
            {
                temp1 = (char)this.data[j];
                temp2 = (char)this.data[j + 1];
                temp = temp + temp2;
                temp = temp + temp1;

            }
            if (TextBackupSegLeng % 2 != 0)
            {
                temp = temp.Substring(0, temp.Length - 1);
            }
            return (temp);
        }
        private string BinaryToStringSimpliq(UInt32 TextBackupSegAddr, UInt32 TextBackupSegLeng)	//TextBackupSegment  based on zero

        {
            char temp1;
            string temp = string.Empty;

            // SimplIQ text is one byte per character with no swapping, also starting 82 bytes into
            // the section.
            for (UInt32 j = TextBackupSegAddr + 82; j < TextBackupSegAddr + TextBackupSegLeng; j++)//TextBackupSegment  based on zero, first 8 byte format
            {
                temp1 = (char)this.data[j];
                temp = temp + temp1;
            }
            return (temp);
        }

    }

}
