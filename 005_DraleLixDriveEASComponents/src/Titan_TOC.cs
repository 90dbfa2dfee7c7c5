using System.Runtime.InteropServices;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Table of contents of a Titan drive's personality, read from bytes 0 to 511 of its
    /// personality memory. The layout is decided here (the drive must store the same): 34
    /// little-endian 32-bit words, 136 bytes: start and length of texts 1 to 15, then bin 1 start
    /// and length, bin 5 start and length. All starts are absolute: the texts begin at 512
    /// (startOFtext1), the personality ends at startBinar1, and bin 5 holds the plain/zipped bits
    /// as hex text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Titan_TOC
    {
        public uint startOFtext1; // text 1
        public uint lenOFtext1;
        public uint startOFtext2; // text 2
        public uint lenOFtext2;
        public uint startOFtext3; // text 3
        public uint lenOFtext3;
        public uint startOFtext4; // text 4
        public uint lenOFtext4;
        public uint startOFtext5; // text 5
        public uint lenOFtext5;
        public uint startOFtext6; // text 6
        public uint lenOFtext6;
        public uint startOFtext7; // text 7
        public uint lenOFtext7;
        public uint startOFtext8; // text 8
        public uint lenOFtext8;
        public uint startOFtext9; // text 9
        public uint lenOFtext9;
        public uint startOFtext10; // text 10
        public uint lenOFtext10;
        public uint startOFtext11; // text 11
        public uint lenOFtext11;
        public uint startOFtext12; // text 12
        public uint lenOFtext12;
        public uint startOFtext13; // text 13
        public uint lenOFtext13;
        public uint startOFtext14; // text 14
        public uint lenOFtext14;
        public uint startOFtext15; // text 15
        public uint lenOFtext15;
        public uint startBinar1; // bin 1: end of the personality
        public uint lenBinar1;
        public uint startBinar5; // bin 5: plain/zipped bits as hex text
        public uint lenBinar5;
    }
}
