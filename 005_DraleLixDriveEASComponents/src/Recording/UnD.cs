using System.Runtime.InteropServices;

namespace DraleLix.Drive.EASComponents.Recording
{
    /// <summary>
    /// One recorded item seen as each numeric type: all members share the same 8 bytes, so a value
    /// written through one member is read back reinterpreted through another (little-endian host).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct UnD
    {
        [FieldOffset(0)] public ulong ulData;
        [FieldOffset(0)] public long lData;
        [FieldOffset(0)] public short sData;
        [FieldOffset(0)] public float fData;
        [FieldOffset(0)] public double dData;
    }
}
