/*
 * Reads a program image file, swaps each pair of bytes into _image, and checks a checksum over the
 * unswapped file bytes, throwing with the checker's message when the check fails.
 */
using System;
using System.IO;

namespace DraleLix.Drive.EASComponents
{
    class ProgramImageReader
    {
        private string _path;
        private int _checksum;
        private long _length;
        private byte[] _image;
        public ProgramImageReader(string path)
        {
            _path = path;
            byte[] fileData = File.ReadAllBytes(_path);
            _image = new byte[fileData.Length];
            byte[] tempBuffer = new byte[2];
            // Example: file bytes 12 34 56 become 34 12 00; a trailing odd byte is not copied and
            // stays zero.
            for (int i = 0; i < fileData.Length - 1; i += 2)
            {
                tempBuffer[0] = fileData[i + 1];
                tempBuffer[1] = fileData[i + 0];
                _image[i] = tempBuffer[0];
                _image[i+1] = tempBuffer[1];
            }

            _length = _image.Length;
            string message;
            // The checksum is computed over fileData in file byte order, not over the swapped
            // _image.
            if (!ProgramImgChecksumCalc.CalcChecksum(fileData, out _checksum, out message))
            {
                throw new Exception(message);
            }
            
        }

        public int Checksum { get { return _checksum; } }

        public long ImageLength { get { return _length; } }

        public byte[] Image { get { return _image; } }

    }
}
