using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// In the CSP2438 Titan implementation of the NG drive the following definition is used
    /// from firmware_structs.h
    /// typedef struct QIS_TOC  //Quick install script Table of contents
    ///     {
    ///     uint16	startOFtext1;		/* text 1*/
    ///     uint16	lenOFtext1;
    ///     uint16	startOFtext2;		/* text 2 */
    ///     uint16	lenOFtext2;
    ///     uint16	startOFtext3;		/* text 3 */
    ///     uint16	lenOFtext3;
    ///     uint16	startOFtext4;		/* text 4 */
    ///     uint16	lenOFtext4;
    ///     uint16	startOFtext5;		/* text 5 */
    ///     uint16	lenOFtext5;
    ///     uint16	startOFtext6;		/* text 6 */
    ///     uint16	lenOFtext6;
    ///     uint16	startOFtext7;		/* text 7 */
    ///     uint16	lenOFtext7;
    ///     uint16	startOFtext8;		/* text 8 */
    ///     uint16	lenOFtext8;
    ///     uint16	startOFtext9;		/* text 9 */
    ///     uint16	lenOFtext9;
    ///     uint16	startOFtext10;		/* text 10 */
    ///     uint16	lenOFtext10;
    ///     uint16	startOFbin1;		/* bin 1 identification */
    ///     uint16	lenOFbin1;
    ///     uint16	startOFbin2;		/* bin 2 layout */
    ///     uint16	lenOFbin2;
    ///     uint16	startOFbin3;		/* bin 3 compiler setup */
    ///     uint16	lenOFbin3;
    ///     uint32	startOFbin4;		/* bin 4 */
    ///     uint16	lenOFbin4;
    ///     uint32	startOFbin5;		/* bin 5 */
    ///     uint16	lenOFbin5;
    ///     char                reserve[16];
    ///     uint32  StartOfFactoryCodePartition;
    ///     uint32  StartOfParametersPartition;
    ///     uint32  StartOfUserProgramPartition;
    ///     } Titan_TOC;
    /// </summary>

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SIQ_TOC //Quick install script Table of contents
    {
        /// <summary>
        /// Fields mirror the firmware struct in order; with Pack = 1 there is no padding, so
        /// reordering or retyping any field shifts every later offset.
        /// </summary>
        public ushort StartText1; // text 1
        public ushort LengthText1;
        public ushort StartText2; // text 2
        public ushort LengthText2;
        public ushort StartText3; // text 3
        public ushort LengthText3;
        public ushort StartText4; // text 4
        public ushort LengthText4;
        public ushort StartText5; // text 5
        public ushort LengthText5;
        public ushort StartText6; // text 6
        public ushort LengthText6;
        public ushort StartText7; // text 7
        public ushort LengthText7;
        public ushort StartText8; // text 8
        public ushort LengthText8;
        public ushort StartText9; // text 9
        public ushort LengthText9;
        public ushort StartText10; // text 10
        public ushort LengthText10;
        public ushort StartBinary1; // bin 1 identification
        public ushort LengthBinary1;
        public ushort StartBinary2; // bin 2 layout
        public ushort LengthBinary2;
        public ushort StartBinary3; // bin 3 compiler setup
        public ushort LengthBinary3;
        /// <summary>
        /// Bin 4 and bin 5 starts are 32-bit while their lengths stay 16-bit, so these two pairs
        /// take 6 bytes each instead of 4.
        /// </summary>
        public uint StartBinary4; //bin 4
        public ushort LengthBinary4;
        public uint StartBinary5; //bin 5
        public ushort LengthBinary5;

        /// <summary>
        /// Marshalled as a fixed 16-character in-line string; the size must stay 16 for the
        /// partition starts that follow to line up.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string reserve;

        public uint StartFactoryCodePartition; //Start of NV memory factory code partition
        public uint StartParametersPartition; //Start of NV memory user NV memory parameters partition
        public uint StartUserProgramPartition; //Start of NV memory recorded User Program partition  

        /// <summary>
        /// Fixed byte size of the marshalled layout: 28 ushorts (56) + two uint starts (8) + 16
        /// reserved + three uint partition starts (12) = 92 under Pack = 1; this returned value
        /// is not derived from the field list and must be kept in step by hand.
        /// </summary>
        public static uint Size()
        {
            return 92;
        }

        /// <summary>
        /// Sum of all fifteen section lengths; each term is at most 0xFFFF, so the int total cannot
        /// overflow (max 15 * 65535 = 983025).
        /// </summary>
        public int GetPersonalityCount()
        {
            return LengthText1 + LengthText2 + LengthText3 + LengthText4 + LengthText5 + LengthText6 + LengthText7 +
                LengthText8 + LengthText9 + LengthText10 + LengthBinary1 + LengthBinary2 +
                LengthBinary3 + LengthBinary4 + LengthBinary5;
        }

        /// <summary>
        /// Returns (start, length) pairs in TOC order: ten texts then five binaries. 16-bit starts
        /// are widened to uint so all entries share one type.
        /// </summary>
        public List<KeyValuePair<uint,ushort>> PersonalityParamsAndLenghts()
        {
            return new List<KeyValuePair<uint,ushort>>{
                new KeyValuePair<uint,ushort>(StartText1,LengthText1),
                new KeyValuePair<uint,ushort>(StartText2,LengthText2),    
                new KeyValuePair<uint,ushort>(StartText3,LengthText3),    
                new KeyValuePair<uint,ushort>(StartText4,LengthText4),    
                new KeyValuePair<uint,ushort>(StartText5,LengthText5),    
                new KeyValuePair<uint,ushort>(StartText6,LengthText6),    
                new KeyValuePair<uint,ushort>(StartText7,LengthText7),    
                new KeyValuePair<uint,ushort>(StartText8,LengthText8),    
                new KeyValuePair<uint,ushort>(StartText9,LengthText9),    
                new KeyValuePair<uint,ushort>(StartText10,LengthText10),    
                new KeyValuePair<uint,ushort>(StartBinary1,LengthBinary1),    
                new KeyValuePair<uint,ushort>(StartBinary2,LengthBinary2),    
                new KeyValuePair<uint,ushort>(StartBinary3,LengthBinary3),    
                new KeyValuePair<uint,ushort>(StartBinary4,LengthBinary4),
                new KeyValuePair<uint,ushort>(StartBinary5,LengthBinary5),  
            };
        }
    }

}
