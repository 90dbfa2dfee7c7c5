/*
 * Builds the byte packets of a download and reads values out of upload command strings. A download
 * begins with a fixed 24-byte init packet holding the file length, a checksum of the whole file
 * and the download type. Data packets follow, each carrying its own number, total size, checksum
 * and the terminator 0x1234; CreateTerminationDataPacket builds one numbered 0xFFFF. The nested
 * packet classes do all their work in the constructor, writing multi-byte fields through
 * BitConverter and taking every checksum from CalculateChecksum over 16-bit words. The public
 * methods hand out the finished array and keep no state between calls.
 */
using System;
using System.Text;
using DraleLix.Drive.EASComponents.Utils;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    internal class CmdBuilder
    {
        private UInt32 _addr = 0;
        private UInt16 _size = 0;
        
        /// <summary>
        /// Drops the first three characters, parses the rest as a decimal Int32 and returns bits 20
        /// to 27 of it as a number from 0 to 255, the same as (size &gt;&gt; 20) &amp; 0xFF.
        /// Example: a suffix of "5242880" (5 × 1048576) gives 5. A string shorter than three
        /// characters or a non-numeric suffix throws.
        /// </summary>
        public int GetSizeFromUploadCommand( string cmd)
        {
            string str = cmd.Substring(3);
            int size = Int32.Parse(str);
            int[] number = { size };
            System.Collections.BitArray bits = new System.Collections.BitArray(number);
            System.Collections.BitArray sizeBits = new System.Collections.BitArray(32, false);
            // A BitArray built from an int[] holds the value's bit 0 at index 0, so copying
            // indices 20–27 to 0–7 of a zeroed array moves that byte down, and CopyTo writes it
            // back into number[0].
            for (int i = 20; i < 28; i++)
            {
                sizeBits[i - 20] = bits[i];
            }
            sizeBits.CopyTo(number, 0);

            return (number[0]);
        }

        /// <summary>
        /// Same three-character skip as GetSizeFromUploadCommand, with the text returned unparsed.
        /// </summary>
        public string GetUploadCommandStringValue(string cmd)
        {
            return cmd.Substring(3);
        }

      
        /// <summary>
        /// Sums the first len words with 16-bit wraparound and returns the two's-complement
        /// negation, so the words plus the checksum add to 0 mod 65536. Example: {1, 2} sums to 3
        /// and gives 0xFFFD; len 0 gives 0. A len larger than data.Length throws.
        /// </summary>
        public static UInt16 CalculateChecksum(UInt16[] data, UInt32 len)
        {
            UInt16 cksum = 0;
            for (int i = 0; i < len; i++)
                cksum += data[i];
            cksum = (UInt16)(~(cksum) + 1);
            

            return cksum;
        }

        /// <summary>
        /// Lays out the 24-byte init packet: "DL", packet number 0, size 24, file checksum, 4-byte
        /// file length, path length 2 with two zero path bytes, target 0, download type, packet
        /// checksum at 20–21 and terminator at 22–23.
        /// </summary>
        class DL_Init_pack
        {
            byte[] cmd = new byte[2];//'D','L'
            UInt16 packetNum; 
            UInt16 packetSize; 
            UInt16 fileCheckSum; 
            UInt32 filelength;
            UInt16 sourcePathLength;
            byte[] sourcePath = new byte[2];
            UInt16 target;
            UInt16 downLoadType;
            UInt16 packetCheckSum;
            UInt16 termination;
            byte[] packetBuffer;
            public byte[] InitPacket { get { return packetBuffer; } }

            public DL_Init_pack(UInt32 len, byte[] buff, INTERNAL_DOWNLOAD_TYPE dt)
            {
                cmd[0] = (byte)'D';
                cmd[1] = (byte)'L';

                packetNum = 0;

                packetSize = DL_ArraySize;

                filelength = len;
                byte[] TempSmallBuff = new byte[2];
                // The file is checksummed as 16-bit words made from byte pairs, low byte first, so
                // the file length is read two bytes at a time; an odd last byte is a low byte.
                UInt16[] TempBigBuf = new UInt16[(len + 1)/2];
                // len, not buff.Length, bounds the read, so buff needs at least len bytes.
                // Example: bytes 01 02 03 give words 0x0201 and 0x0003, sum 0x0204 and file
                // checksum 0xFDFC.
                for (int i =0, j=0; j < len; i++)
                {
                    TempSmallBuff[0] = buff[j]; j++;
                    TempSmallBuff[1] = j < len ? buff[j] : (byte)0; TempBigBuf[i] = BitConverter.ToUInt16(TempSmallBuff, 0); j++;
                }
                fileCheckSum = CmdBuilder.CalculateChecksum(TempBigBuf, (len + 1)/2);

                sourcePathLength = 2; sourcePath[0] = 0; sourcePath[0] = 0;
                target = 0x0000; downLoadType = (UInt16)dt;

                termination = 0x1234;

                // BitConverter writes in the machine's byte order; on little-endian hardware each
                // field goes low byte first, matching the word reads used for both checksums.
                packetBuffer = new byte[DL_ArraySize];
                packetBuffer.Initialize();
                packetBuffer[0] = cmd[0]; packetBuffer[1] = cmd[1];
                
                byte[] temp;

                temp = BitConverter.GetBytes(packetNum);
                packetBuffer[2] = temp[0]; packetBuffer[3] = temp[1];

                temp = BitConverter.GetBytes(packetSize);
                packetBuffer[4] = temp[0]; packetBuffer[5] = temp[1];

                temp = BitConverter.GetBytes(fileCheckSum);
                packetBuffer[6] = temp[0]; packetBuffer[7] = temp[1];
                
                temp = BitConverter.GetBytes(filelength);
                packetBuffer[8] = temp[0]; packetBuffer[9] = temp[1]; 
                packetBuffer[10] = temp[2]; packetBuffer[11] = temp[3];

                temp = BitConverter.GetBytes(sourcePathLength);
                packetBuffer[12] = temp[0];  packetBuffer[13] = temp[1];
                
                packetBuffer[14] = sourcePath[0]; 
                packetBuffer[15] = sourcePath[1];

                temp = BitConverter.GetBytes(target);
                packetBuffer[16] = temp[0];  packetBuffer[17] = temp[1];

                temp = BitConverter.GetBytes(downLoadType);
                packetBuffer[18] = temp[0]; packetBuffer[19] = temp[1];
                // Only bytes 0–19 are checksummed, (24 − 4) / 2 = 10 words; the checksum and
                // terminator slots are filled after it is computed.
                UInt32 ChksmLen = (UInt32)(DL_ArraySize - 4)/2;
                UInt16[] TempChksmBuf = new UInt16[ChksmLen];
                for (int i = 0, j = 0; j < DL_ArraySize - 4; i++)
                {
                    TempSmallBuff[0] = packetBuffer[j]; j++;
                    TempSmallBuff[1] = packetBuffer[j]; TempChksmBuf[i] = BitConverter.ToUInt16(TempSmallBuff, 0); j++;
                }
                packetCheckSum = CmdBuilder.CalculateChecksum(TempChksmBuf, ChksmLen);
                temp = BitConverter.GetBytes(packetCheckSum);
                packetBuffer[20] = temp[0]; packetBuffer[21] = temp[1];

                temp = BitConverter.GetBytes(termination);
                packetBuffer[22] = temp[0]; packetBuffer[23] = temp[1];
                
            }
        }

        /// <summary>
        /// Builds one data packet: a header of packet number and total size, the data, then the
        /// checksum and terminator. The total is datalength + 8, so datalength must stay at or
        /// below 65527 for the UInt16 size; 100 data bytes make a 108-byte packet.
        /// </summary>
        class DL_Data_pack
        {
            UInt16 _packetNum;
            UInt16 _packetSize;
            UInt16 _packetChecksum;

            static UInt16 _headerSize = 4;
            static UInt16 _footerSize = 4;
            static UInt16 _termination = 0x1234;

            byte[] packet;
            public byte[] DataPacket { get { return packet; } }

            public DL_Data_pack(byte[] data, UInt16 datalength, UInt16 packetNum)
            {
                _packetSize = (UInt16)(datalength + _headerSize + _footerSize);
                packet = new byte[_packetSize];
                _packetNum = packetNum;

                byte[] temp = BitConverter.GetBytes(_packetNum);
                packet[0] = temp[0]; packet[1] = temp[1]; 
                temp = BitConverter.GetBytes(_packetSize);
                packet[2] = temp[0];  packet[3] = temp[1];

                // data must hold at least datalength bytes; only that many are copied.
                for(int i=0; i<datalength; i++)
                {
                    packet[i + _headerSize] = data[i];
                }
                // The checksum covers the header and the data as words. For 100 data bytes that is
                // 52 words, and the footer is excluded. An odd last data byte is a low byte (the
                // checksum bytes are still zero when it is read).
                UInt16[] DataPacketBuff = new UInt16[(datalength + _headerSize + 1) / 2];
                byte[] TmpBuf = new byte[2];
                int j=0;
                for (int i = 0; i < datalength + _headerSize; j++)
                {
                    TmpBuf[0] = packet[i]; i++;
                    TmpBuf[1] = packet[i]; DataPacketBuff[j] = BitConverter.ToUInt16(TmpBuf, 0); i++;

                }
                _packetChecksum = CmdBuilder.CalculateChecksum(DataPacketBuff, (UInt32)DataPacketBuff.Length);
                temp = BitConverter.GetBytes(_packetChecksum);
                packet[datalength + _headerSize] = temp[0]; packet[datalength + _headerSize + 1] = temp[1];

                temp = BitConverter.GetBytes(_termination);
                packet[datalength + _headerSize + 2] = temp[0]; packet[datalength + _headerSize + 3] = temp[1];
                
            }
        }

        /// <summary>
        /// Used by DL_Init_pack for its buffer length, its size field and its checksum length, so
        /// changing it changes all three.
        /// </summary>
        static UInt16 DL_ArraySize = 24;
        public void CreateDownloadInitPack(UInt32 fileLength, byte[] fileBuff, INTERNAL_DOWNLOAD_TYPE downloadType,out byte[] sendArray)
        {
            CmdBuilder.DL_Init_pack initPack = new DL_Init_pack(fileLength, fileBuff, downloadType);
            sendArray = initPack.InitPacket;
   
        }

        public void CreateDownloadDataPacket(byte[] data, UInt16 datalength, UInt16 packetNum ,out byte[] sendPacket )
        {
             CmdBuilder.DL_Data_pack dataPack = new CmdBuilder.DL_Data_pack(data, datalength, packetNum);
            sendPacket=dataPack.DataPacket;
        }

        public void CreateTerminationDataPacket(byte[] data, UInt16 datalength , out byte[] sendPacket)
        {
            // Same layout as CreateDownloadDataPacket, with packet number 0xFFFF in place of a
            // sequence number.
            CmdBuilder.DL_Data_pack dataPack = new CmdBuilder.DL_Data_pack(data, datalength, 0xffff);
            sendPacket = dataPack.DataPacket;
        }

    }
}
