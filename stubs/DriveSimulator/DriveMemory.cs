// Stand-in drive (stubs/DriveSimulator): the drive's memory as the upload and download commands see it (personality, binary parameters, user program, PAL).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace DriveSimulator
{
    /// <summary>
    /// One megabyte of drive memory (erased bytes read 0xFF) laid out for the hardware type:
    /// the personality's table of contents and texts, the binary parameter block, the user
    /// program partition and the PAL area. Built at start from the personality file's sections.
    /// The binary parameter block mirrors the drive's parameters: reading it gives their present
    /// values, and a complete block written by a download sets them.
    /// </summary>
    public class DriveMemory
    {
        #region Constants

        /// <summary>Bytes of memory.</summary>
        public const int Size = 0x100000;

        /// <summary>Names of the 15 personality texts in table-of-contents order (the elements of the personality file).</summary>
        public static readonly string[] TextElements =
        {
            "version.h", "MenemTab.h", "OpCod.h", "Sys_Funcs.h", "Flags.h", "Vectors.ini", "CompilerSetup.ini",
            "Text_10", "Text9", "Text10", "Text11", "Text12", "Text13", "Text14", "Text15"
        };

        // Gold: NG_TOC at 0x10000, texts from 0x10100, the parameter block at 0x90000.
        public const uint GoldTocAddress = 0x10000;
        public const uint GoldTextAddress = 0x10100;
        public const uint GoldParametersAddress = 0x90000;
        // Titan: Titan_TOC at 0, texts from 512.
        public const uint TitanTextAddress = 512;
        // SimplIQ: SIQ_TOC at 0, texts from 256; partitions chosen here.
        public const uint SimplIQTextAddress = 256;
        public const uint SimplIQFactoryAddress = 0x60000;
        public const uint SimplIQParametersAddress = 0x70000;
        // Both: the user program partition and the PAL area, chosen here.
        public const uint ProgramAddress = 0x40000;
        public const uint ProgramMaxLength = 0x8000;
        public const uint PalAddress = 0xA0000;

        /// <summary>Second and third bytes of the parameter block header in memory order.</summary>
        public const byte SignatureFirst = 0xAA;
        public const byte SignatureSecond = 0x55;

        #endregion

        #region Properties

        /// <summary>"Gold", "SimplIQ" or "Titan".</summary>
        public string Hardware { get; private set; }

        /// <summary>Address of the binary parameter block (Gold and Titan 0x90000, SimplIQ its partition).</summary>
        public uint ParametersAddress
        {
            get { return Hardware == "SimplIQ" ? SimplIQParametersAddress : GoldParametersAddress; }
        }

        /// <summary>Bytes of the last program downloaded (0: none).</summary>
        public int ProgramLength { get; set; }

        /// <summary>The PAL data of the last PAL download (null: none).</summary>
        public byte[] Pal { get; private set; }

        /// <summary>The personality texts (15, empty when missing).</summary>
        public string[] Texts { get; private set; }

        #endregion

        #region Fields

        private static readonly ConditionalWeakTable<DriveInterpreter, DriveMemory> Memories = new ConditionalWeakTable<DriveInterpreter, DriveMemory>();

        private readonly byte[] _bytes = new byte[Size];
        private readonly DriveInterpreter _interpreter;
        // The parameters the binary block holds, in personality order: name and element count (0 = scalar).
        private readonly List<KeyValuePair<string, int>> _blockParameters;
        // End of the last write into the parameter block not yet applied (0: none).
        private uint _pendingEnd;

        #endregion

        #region Constructors

        private DriveMemory(DriveInterpreter interpreter)
        {
            _interpreter = interpreter;
            _blockParameters = interpreter.BlockParameters;
            Hardware = interpreter.Hardware;
            for (int i = 0; i < Size; i++)
            {
                _bytes[i] = 0xFF;
            }
            Texts = ReadTexts(interpreter.PersonalityPath);
            switch (Hardware)
            {
                case "Titan":
                    // Titan's binary parameters and user program are read through the Gold table.
                    LayOutGold();
                    LayOutTitan();
                    break;
                case "SimplIQ":
                    LayOutSimplIQ();
                    break;
                default:
                    LayOutGold();
                    break;
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// The memory of this interpreter's drive, made on first use from its personality file.
        /// </summary>
        public static DriveMemory For(DriveInterpreter interpreter)
        {
            lock (Memories)
            {
                DriveMemory memory;
                if (!Memories.TryGetValue(interpreter, out memory))
                {
                    memory = new DriveMemory(interpreter);
                    Memories.Add(interpreter, memory);
                }
                return memory;
            }
        }

        /// <summary>
        /// count bytes from address in memory order; null when the range is outside memory. A
        /// range touching the parameter block first fills it with the parameters' present values.
        /// </summary>
        public byte[] Read(uint address, int count)
        {
            lock (_bytes)
            {
                if (count < 0 || (ulong)address + (ulong)count > Size)
                {
                    return null;
                }
                ApplyPending();
                if (address < ParametersAddress + 6 + 4 * BlockElements() && address + count > ParametersAddress)
                {
                    WriteParameterBlock();
                }
                byte[] data = new byte[count];
                Array.Copy(_bytes, address, data, 0, count);
                return data;
            }
        }

        /// <summary>
        /// Writes bytes at address; false when the range is outside memory. A write into
        /// the parameter block is applied by ApplyPending.
        /// </summary>
        public bool Write(uint address, byte[] data)
        {
            lock (_bytes)
            {
                if ((ulong)address + (ulong)data.Length > Size)
                {
                    return false;
                }
                Array.Copy(data, 0, _bytes, address, data.Length);
                if (address + data.Length > ParametersAddress && address < ParametersAddress + 6 + 0x10000)
                {
                    _pendingEnd = address + (uint)data.Length;
                }
                return true;
            }
        }

        /// <summary>
        /// Sets the parameters from a parameter block written since the last call, when it is
        /// complete. Called by the command handler under the interpreter's lock (a download
        /// packet's receiver writes memory under its own lock, so the parameters are set here).
        /// </summary>
        public void ApplyPending()
        {
            lock (_bytes)
            {
                if (_pendingEnd != 0)
                {
                    uint end = _pendingEnd;
                    _pendingEnd = 0;
                    ApplyParameterBlock(end);
                }
            }
        }

        /// <summary>
        /// Erases (0xFF) count bytes from address.
        /// </summary>
        public void Erase(uint address, int count)
        {
            lock (_bytes)
            {
                for (int i = 0; i < count && address + i < Size; i++)
                {
                    _bytes[address + i] = 0xFF;
                }
            }
        }

        /// <summary>
        /// Stores the data of a completed DL download by its type (INTERNAL_DOWNLOAD_TYPE):
        /// 4 application parameters (the block's data: the header is made here), 5 PAL, 6 user
        /// program (the packets carry the image with each byte pair swapped; it is stored in
        /// image order). Other types: false (not memory data).
        /// </summary>
        public bool StoreDownload(int downloadType, byte[] data)
        {
            switch (downloadType)
            {
                case 4:
                    byte[] block = new byte[6 + data.Length];
                    int words = data.Length / 2;
                    block[0] = (byte)words;
                    block[1] = (byte)(words >> 8);
                    block[2] = SignatureFirst;
                    block[3] = SignatureSecond;
                    block[4] = 1;
                    block[5] = 0;
                    Array.Copy(data, 0, block, 6, data.Length);
                    return Write(GoldParametersAddress, block);
                case 5:
                    Pal = (byte[])data.Clone();
                    Erase(PalAddress, 0x10000);
                    return Write(PalAddress, data);
                case 6:
                    byte[] image = (byte[])data.Clone();
                    for (int i = 0; i + 1 < image.Length; i += 2)
                    {
                        byte b = image[i];
                        image[i] = image[i + 1];
                        image[i + 1] = b;
                    }
                    if (image.Length > ProgramMaxLength)
                    {
                        return false;
                    }
                    ClearProgram();
                    ProgramLength = image.Length;
                    return Write(ProgramAddress, image);
            }
            return false;
        }

        /// <summary>
        /// Erases the user program partition.
        /// </summary>
        public void ClearProgram()
        {
            Erase(ProgramAddress, (int)ProgramMaxLength);
            ProgramLength = 0;
        }

        /// <summary>
        /// The value CC= must carry for the program now in memory: the 32-bit sum of its
        /// little-endian 16-bit words, each 16-bit half then byte-swapped (what the download
        /// workers send after InvertSwap_4 and the byte reversal).
        /// </summary>
        public int ProgramChecksum()
        {
            byte[] image = Read(ProgramAddress, ProgramLength);
            uint sum = 0;
            for (int i = 0; i < image.Length; i += 2)
            {
                uint word = image[i];
                if (i + 1 < image.Length)
                {
                    word |= (uint)image[i + 1] << 8;
                }
                sum = unchecked(sum + word);
            }
            return unchecked((int)(((sum & 0x00FF00FF) << 8) | ((sum >> 8) & 0x00FF00FF)));
        }

        private static string[] ReadTexts(string path)
        {
            string[] texts = new string[TextElements.Length];
            XElement root = null;
            try
            {
                if (path != null && File.Exists(path))
                {
                    root = XDocument.Load(path).Root;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DriveSimulator: cannot read personality " + path + ": " + ex.Message);
            }
            for (int i = 0; i < texts.Length; i++)
            {
                XElement element = root == null ? null : root.Element(TextElements[i]);
                texts[i] = element == null ? string.Empty : element.Value;
            }
            return texts;
        }

        /// <summary>
        /// The texts back to back, one byte per character; starts[i] is the offset of text i.
        /// </summary>
        private byte[] JoinTexts(out int[] starts)
        {
            starts = new int[Texts.Length];
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < Texts.Length; i++)
            {
                starts[i] = bytes.Count;
                foreach (char c in Texts[i])
                {
                    bytes.Add((byte)c);
                }
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// NG_TOC at 0x10000 (36 little-endian 32-bit words: 15 x start, length, then bin 1, bin 5,
        /// user program part); starts count from 1 at 0x10100; bin 5 at 0xFFFFFFFF = all texts plain.
        /// </summary>
        private void LayOutGold()
        {
            int[] starts;
            byte[] texts = JoinTexts(out starts);
            uint[] toc = new uint[36];
            for (int i = 0; i < 15; i++)
            {
                toc[2 * i] = (uint)(1 + starts[i]);
                toc[2 * i + 1] = (uint)Texts[i].Length;
            }
            toc[30] = (uint)(1 + texts.Length);
            toc[31] = 0;
            toc[32] = 0xFFFFFFFF;
            toc[33] = 0;
            toc[34] = ProgramAddress;
            toc[35] = ProgramMaxLength;
            byte[] tocBytes = new byte[256];
            for (int i = 0; i < toc.Length; i++)
            {
                BitConverter.GetBytes(toc[i]).CopyTo(tocBytes, 4 * i);
            }
            Array.Copy(tocBytes, 0, _bytes, GoldTocAddress, tocBytes.Length);
            Array.Copy(texts, 0, _bytes, GoldTextAddress, texts.Length);
        }

        /// <summary>
        /// Titan_TOC at 0 (34 little-endian 32-bit words, zero up to 512), texts from 512 with
        /// absolute starts, bin 5 = the ASCII text "FFFF" (all plain) right after them.
        /// </summary>
        private void LayOutTitan()
        {
            int[] starts;
            byte[] texts = JoinTexts(out starts);
            uint[] toc = new uint[34];
            for (int i = 0; i < 15; i++)
            {
                toc[2 * i] = (uint)(TitanTextAddress + starts[i]);
                toc[2 * i + 1] = (uint)Texts[i].Length;
            }
            uint end = TitanTextAddress + (uint)texts.Length;
            toc[30] = end;
            toc[31] = 0;
            toc[32] = end;
            toc[33] = 4;
            byte[] tocBytes = new byte[TitanTextAddress];
            for (int i = 0; i < toc.Length; i++)
            {
                BitConverter.GetBytes(toc[i]).CopyTo(tocBytes, 4 * i);
            }
            Array.Copy(tocBytes, 0, _bytes, 0, tocBytes.Length);
            Array.Copy(texts, 0, _bytes, TitanTextAddress, texts.Length);
            for (int i = 0; i < 4; i++)
            {
                _bytes[end + i] = (byte)'F';
            }
        }

        /// <summary>
        /// SIQ_TOC at 0 (92 bytes; 16-bit words high byte first, 32-bit values low word first):
        /// texts 1-10 from 256 with absolute starts, binaries 1-5 empty (bin 5 length 0 = plain),
        /// 16 reserved bytes, then the factory, parameters and user program partition starts.
        /// </summary>
        private void LayOutSimplIQ()
        {
            int[] starts;
            byte[] texts = JoinTexts(out starts);
            int length = starts[10];
            byte[] toc = new byte[256];
            for (int i = 0; i < 10; i++)
            {
                PutSimplIQWord(toc, 4 * i, SimplIQTextAddress + (uint)starts[i]);
                PutSimplIQWord(toc, 4 * i + 2, (uint)Texts[i].Length);
            }
            uint end = SimplIQTextAddress + (uint)length;
            for (int i = 0; i < 3; i++)
            {
                PutSimplIQWord(toc, 40 + 4 * i, end);
                PutSimplIQWord(toc, 42 + 4 * i, 0);
            }
            PutSimplIQLong(toc, 52, end);
            PutSimplIQWord(toc, 56, 0);
            PutSimplIQLong(toc, 58, end);
            PutSimplIQWord(toc, 62, 0);
            for (int i = 64; i < 80; i++)
            {
                toc[i] = 0;
            }
            PutSimplIQLong(toc, 80, SimplIQFactoryAddress);
            PutSimplIQLong(toc, 84, SimplIQParametersAddress);
            PutSimplIQLong(toc, 88, ProgramAddress);
            Array.Copy(toc, 0, _bytes, 0, toc.Length);
            Array.Copy(texts, 0, _bytes, SimplIQTextAddress, length);
        }

        /// <summary>16-bit value, high byte first (SimplIQ memory order).</summary>
        public static void PutSimplIQWord(byte[] bytes, int index, uint value)
        {
            bytes[index] = (byte)(value >> 8);
            bytes[index + 1] = (byte)value;
        }

        /// <summary>32-bit value, low word first, each word high byte first (SimplIQ memory order).</summary>
        public static void PutSimplIQLong(byte[] bytes, int index, uint value)
        {
            PutSimplIQWord(bytes, index, value & 0xFFFF);
            PutSimplIQWord(bytes, index + 2, value >> 16);
        }

        /// <summary>Reads a 32-bit value in SimplIQ memory order.</summary>
        public static uint GetSimplIQLong(byte[] bytes, int index)
        {
            return (uint)((bytes[index] << 8) | bytes[index + 1]) | ((uint)((bytes[index + 2] << 8) | bytes[index + 3]) << 16);
        }

        private int BlockElements()
        {
            int count = 0;
            foreach (KeyValuePair<string, int> parameter in _blockParameters)
            {
                count += Math.Max(1, parameter.Value);
            }
            return count;
        }

        /// <summary>
        /// Fills the parameter block from the present values: header (word count, AA 55, then the
        /// 16-bit sum of the data bytes on SimplIQ or a stamp 0x0001 on Gold; 16-bit values little
        /// endian on Gold, high byte first on SimplIQ), then every element as a 32-bit integer.
        /// </summary>
        private void WriteParameterBlock()
        {
            bool simpliq = Hardware == "SimplIQ";
            int elements = BlockElements();
            byte[] block = new byte[6 + 4 * elements];
            int position = 6;
            foreach (KeyValuePair<string, int> parameter in _blockParameters)
            {
                for (int index = 0; index < Math.Max(1, parameter.Value); index++)
                {
                    double value;
                    _interpreter.TryGetNumber(parameter.Key, index, out value);
                    uint number = unchecked((uint)(int)Math.Round(value));
                    if (simpliq)
                    {
                        PutSimplIQLong(block, position, number);
                    }
                    else
                    {
                        BitConverter.GetBytes(number).CopyTo(block, position);
                    }
                    position += 4;
                }
            }
            uint words = (uint)(2 * elements);
            uint sum = 0;
            for (int i = 6; i < block.Length; i++)
            {
                sum += block[i];
            }
            if (simpliq)
            {
                PutSimplIQWord(block, 0, words);
                PutSimplIQWord(block, 4, sum & 0xFFFF);
            }
            else
            {
                block[0] = (byte)words;
                block[1] = (byte)(words >> 8);
                block[4] = 1;
                block[5] = 0;
            }
            block[2] = SignatureFirst;
            block[3] = SignatureSecond;
            Array.Copy(block, 0, _bytes, ParametersAddress, block.Length);
        }

        /// <summary>
        /// When the block in memory is complete (signature, and written up to the end its word
        /// count gives), sets each parameter from it; a block of another size than the drive's
        /// sets nothing.
        /// </summary>
        private void ApplyParameterBlock(uint writtenEnd)
        {
            bool simpliq = Hardware == "SimplIQ";
            uint start = ParametersAddress;
            if (_bytes[start + 2] != SignatureFirst || _bytes[start + 3] != SignatureSecond)
            {
                return;
            }
            int words = simpliq ? (_bytes[start] << 8) | _bytes[start + 1] : _bytes[start] | (_bytes[start + 1] << 8);
            if (writtenEnd < start + 6 + 2 * words || words != 2 * BlockElements())
            {
                return;
            }
            uint position = start + 6;
            foreach (KeyValuePair<string, int> parameter in _blockParameters)
            {
                for (int index = 0; index < Math.Max(1, parameter.Value); index++)
                {
                    uint number = simpliq ? GetSimplIQLong(_bytes, (int)position) : BitConverter.ToUInt32(_bytes, (int)position);
                    _interpreter.SetNumber(parameter.Key, index, unchecked((int)number));
                    position += 4;
                }
            }
        }

        #endregion
    }
}
