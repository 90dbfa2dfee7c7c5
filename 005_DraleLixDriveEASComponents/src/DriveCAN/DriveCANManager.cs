/*
 * Maps short drive command names to DATA_OBJECT entries that carry an object index, subindex,
 * access class and data type. The dictionary class fills a fixed table at construction and can
 * take more entries through AddDataObject. GetObjectByCommand uppercases a command, derives a
 * two-letter key from it (with special handling for a bridge bit-mask write and for commands
 * containing DL, ZX or XQ) and returns the matching entry. For names not in the table it asks
 * CommandParsing to classify the command by its argument shape as PDO_COMMAND or OS_COMMAND.
 */
using System;
using System.Collections.Generic;
using DraleLix.Drive.EASComponents.Utils;
using System.Globalization;
using System.Xml.Serialization;

namespace DraleLix.Drive.EASComponents.DriveCAN
{
    public class GallerexCANObjectDictionary
    {
        /// <summary>
        /// Keyed by command name with the default case-sensitive comparer, so "CC" and "cc" are
        /// separate entries.
        /// </summary>
        private Dictionary<String, DATA_OBJECT> _dict;

        public GallerexCANObjectDictionary()
        {
            _dict = new Dictionary<string, DATA_OBJECT>();

            // Each entry fixes a name's index, subindex, access class and data type; several names
            // share an index (LS and DL both use 0x2070). Adding a name twice here would throw
            // from Dictionary.Add during construction.
            DATA_OBJECT obj = new DATA_OBJECT("CC", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2073, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("CS", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2071, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("LS", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2070, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("DL", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2070, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("MZ", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2072, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("SC", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2071, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("VR", DATA_OBJECT_ACCESS.SDO_UPLOAD, DATA_OBJECT_TYPE.VisibleString, 0x100A, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("DF", DATA_OBJECT_ACCESS.SDO_DOWNLOAD, DATA_OBJECT_TYPE.VisibleString, 0x2090, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("DS", DATA_OBJECT_ACCESS.SDO_DOWNLOAD, DATA_OBJECT_TYPE.VisibleString, 0x2091, 0, "");
            _dict.Add(obj.Name, obj);

            // LD and SV are the only uppercase entries with subindex 1 and a non-empty signature.
            obj = new DATA_OBJECT("LD", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x1011, 1, "load");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("SV", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x1010, 1, "save");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("ZX", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2060, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("XQ", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2074, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("BH", DATA_OBJECT_ACCESS.SDO_UPLOAD, DATA_OBJECT_TYPE.Record, 0x2030, 0, "");
            _dict.Add(obj.Name, obj);


            obj = new DATA_OBJECT("CD", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2080, 0, "");
            _dict.Add(obj.Name, obj);



            //silen commands
            obj = new DATA_OBJECT("cc", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2073, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("cs", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2071, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("ls", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2070, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("dl", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2070, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("mz", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2072, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("sc", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2071, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("vr", DATA_OBJECT_ACCESS.SDO_UPLOAD, DATA_OBJECT_TYPE.VisibleString, 0x100A, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("df", DATA_OBJECT_ACCESS.SDO_DOWNLOAD, DATA_OBJECT_TYPE.VisibleString, 0x2090, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("ld", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x1011, 1, "load");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("sv", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x1010, 1, "save");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("zx", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2060, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("xq", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2074, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("bh", DATA_OBJECT_ACCESS.SDO_UPLOAD, DATA_OBJECT_TYPE.Record, 0x2030, 0, "");
            _dict.Add(obj.Name, obj);

            obj = new DATA_OBJECT("cd", DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x2080, 0, "");
            _dict.Add(obj.Name, obj);


        }

        /// <summary>
        /// Returns false instead of throwing when Dictionary.Add fails, such as for a name already
        /// present or a null name.
        /// </summary>
        public Boolean AddDataObject(DATA_OBJECT obj)
        {
            try
            {
                _dict.Add(obj.Name, obj);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Returns the shared dictionary instance on a hit, so the SubIndex written for a "BH="
        /// command stays on that entry for later callers. Returns null when the resolved name is
        /// shorter than two characters, or for "BH=0". Unknown names get a fresh empty object
        /// whose Access comes from CommandParsing.
        /// </summary>
        public DATA_OBJECT GetObjectByCommand(String cmd)
        {
            // A null cmd throws here; from this point on only the uppercased text is matched.
            cmd = cmd.ToUpper();
            DATA_OBJECT obj = DATA_OBJECT.CreateEmpty();

            int idx = -1;
            byte val = 0;
            string cmdName = cmd;
            bool bRead = true;

            char[] digit = "0123456789".ToCharArray();

            // Requires "BH=" somewhere and the first digit of the whole string at index 3, as in
            // "BH=4"; a non-digit right after "=", as in "BH=X4", skips this branch.
            if (cmd.IndexOf("BH=") != -1 && cmd.IndexOfAny(digit) == 3)
            {
                //write to bridge sub index
                idx = cmd.IndexOf("=");
                // cmdName briefly holds the text after "=", which is parsed as the bit mask.
                cmdName = cmd.Substring(idx + 1);
                UInt32 mask = StringHelper.ParseUint32(cmdName);

                byte bitSet = 0;
                // Finds the lowest set bit; the loop ends at 32 when none is set.
                for (bitSet = 0; bitSet < 32; bitSet++)
                {
                    if ((mask & (1u << bitSet)) != 0)
                        break;
                }
                // A mask with no bit set names no signal.
                if (bitSet == 32)
                {
                    return null;
                }

                cmdName = "BH";
                // SubIndex is the lowest set bit's position plus one, higher bits ignored: a mask
                // of 12 (binary 1100) gives bit 2 and SubIndex 3.
                val = (byte)(bitSet + 1);
                bRead = false;
            }

            // These substring checks scan the whole command, so the name is forced even when DL,
            // ZX or XQ is not at the start; if several occur, the last matching check (XQ) wins.
            if (cmd.IndexOf("DL") != -1)
            {
                cmdName = "DL";
            }

            if (cmd.IndexOf("ZX") != -1)
            {
                cmdName = "ZX";
            }

            if (cmd.IndexOf("XQ") != -1)
            {
                cmdName = "XQ";
            }

            // Only a command shorter than two characters reaches this, since every other path
            // leaves at least two characters in cmdName.
            if (cmdName.Length < 2)
            {
                return null;
            }

            // Only the first two characters pick the entry, so "PX=100" looks up "PX".
            string keyStr = cmdName.Substring(0, 2);
            if (_dict.TryGetValue(keyStr, out obj))
            {
                if (bRead == false)
                    obj.SubIndex = val;
            }
            else
            {
                //no exenge case for some unknown case.
                DATA_OBJECT_ACCESS acc;
                // Here cmdName is still the full command, so its argument shape, not just its
                // name, sets the access class.
                CommandParsing(cmdName, out acc);
                return new DATA_OBJECT(string.Empty, acc, DATA_OBJECT_TYPE.VisibleString, 0x00, 0x00, string.Empty);
            }

            return obj;
        }

        /// <summary>
        /// Classifies by shape: a bare two-letter name is PDO_COMMAND; the value inside "XX[n]", or
        /// after "=" in "XX[n]=v" or "XX=v", is tested in a fixed order: Int32 gives PDO_COMMAND, a
        /// float with decimal point or exponent (or StringHelper.IsExponent) gives OS_COMMAND, a
        /// float in the default style gives PDO_COMMAND, and anything else gives OS_COMMAND. Any
        /// other shape is OS_COMMAND.
        /// </summary>
        private void CommandParsing(String cmd, out DATA_OBJECT_ACCESS access)
        {
            access = DATA_OBJECT_ACCESS.OS_COMMAND;
            String val = string.Empty;
            bool convertOk = false;

            if (cmd.Length == 2)
            {
                access = DATA_OBJECT_ACCESS.PDO_COMMAND;
                return;
            }

            int val1;
            float val2;

            int h = cmd.IndexOf('[');
            int t = cmd.IndexOf(']');
            int e = cmd.IndexOf('=');

            // Trace for "UM[1]=5": h = 2, t = 4, e = 5, so t is not the last index but e == t + 1
            // and "5" is tested; for "UM[3]" t is the last index and "3" is tested.
            if (h == 2 && t > h)
            {
                if (t == cmd.Length - 1)
                {
                    val = cmd.Substring(h + 1, t - h - 1);
                    convertOk = StringHelper.TryParseIntegerInt32(val, out val1);
                    if (convertOk)
                    {
                        access = DATA_OBJECT_ACCESS.PDO_COMMAND;
                        return;
                    }
                    // Only values rejected by this narrower style but accepted by the default
                    // float parse fall through to PDO_COMMAND below.
                    if (StringHelper.TryParseFloat(val, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, out val2) || StringHelper.IsExponent(val))
                    {
                        access = DATA_OBJECT_ACCESS.OS_COMMAND;
                        return;
                    }
                    if (StringHelper.TryParseFloat(val, out val2))
                    {
                        access = DATA_OBJECT_ACCESS.PDO_COMMAND;
                        return;
                    }

                    access = DATA_OBJECT_ACCESS.OS_COMMAND;
                    return;
                }
                else if (e == (t + 1))
                {
                    val = cmd.Substring(e + 1, cmd.Length - e - 1);
                    convertOk = StringHelper.TryParseIntegerInt32(val, out val1);
                    if (convertOk)
                    {
                        access = DATA_OBJECT_ACCESS.PDO_COMMAND;
                        return;
                    }
                    if (StringHelper.TryParseFloat(val, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, out val2) || StringHelper.IsExponent(val))
                    {
                        access = DATA_OBJECT_ACCESS.OS_COMMAND;
                        return;
                    }
                    if (StringHelper.TryParseFloat(val, out val2))
                    {
                        access = DATA_OBJECT_ACCESS.PDO_COMMAND;
                        return;
                    }

                    access = DATA_OBJECT_ACCESS.OS_COMMAND;
                    return;


                }
            }
            else if (e == 2)
            {
                // Reached only when there is no "[" at index 2 followed by a later "]"; the value
                // is everything after "=", e.g. "AC=1000" tests "1000".
                val = cmd.Substring(e + 1, cmd.Length - e - 1);
                convertOk = StringHelper.TryParseIntegerInt32(val, out val1);
                if (convertOk)
                {
                    access = DATA_OBJECT_ACCESS.PDO_COMMAND;
                    return;
                }
                if (StringHelper.TryParseFloat(val, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, out val2) || StringHelper.IsExponent(val))
                {
                    access = DATA_OBJECT_ACCESS.OS_COMMAND;
                    return;
                }
                if (StringHelper.TryParseFloat(val, out val2))
                {
                    access = DATA_OBJECT_ACCESS.PDO_COMMAND;
                    return;
                }

                access = DATA_OBJECT_ACCESS.OS_COMMAND;
                return;
            }

            // Also reached when "[" sits at index 2 with a later "]" that is neither last nor
            // followed by "=", e.g. "UM[1]X", because the "=" branch is then skipped.
            access = DATA_OBJECT_ACCESS.OS_COMMAND;
        }


    }

    /// <summary>
    /// Holds one command's mapping; Name, Type, Index and Signature are fixed at construction,
    /// while Access and SubIndex have setters, and GetObjectByCommand writes SubIndex on the shared
    /// BH entry.
    /// </summary>
    public class DATA_OBJECT
    {
        private String _name;
        private DATA_OBJECT_ACCESS _access;
        private DATA_OBJECT_TYPE _type;
        private UInt16 _index;
        private byte _subIndex;
        private String _signature;

        public String Name
        {
            get
            {
                return _name;
            }
        }
        public DATA_OBJECT_ACCESS Access
        {
            get
            {
                return _access;
            }
            set
            {
                _access = value;
            }
        }
        public DATA_OBJECT_TYPE Type
        {
            get
            {
                return _type;
            }
        }
        public UInt16 Index
        {
            get
            {
                return _index;
            }
        }

        public byte SubIndex
        {
            get
            {
                return _subIndex;
            }
            set
            {
                _subIndex = value;
            }
        }
        public String Signature
        {
            get
            {
                return _signature;
            }
        }

        public DATA_OBJECT(String name, DATA_OBJECT_ACCESS access, DATA_OBJECT_TYPE type, ushort index, byte subindex, String signature)
        {
            _name = name;
            _access = access;
            _type = type;
            _index = index;
            _subIndex = subindex;
            _signature = signature;
        }

        /// <summary>
        /// Builds an unnamed entry addressed only by index and subindex, with OS_COMMAND access,
        /// VisibleString type and an empty signature.
        /// </summary>
        public DATA_OBJECT(UInt16 index, byte subindex)
        {
            _name = string.Empty;
            _access = DATA_OBJECT_ACCESS.OS_COMMAND;
            _type = DATA_OBJECT_TYPE.VisibleString;
            _index = index;
            _subIndex = subindex;
            _signature = string.Empty;
        }

        /// <summary>
        /// Every call returns a new object with empty name and signature and index and subindex 0.
        /// </summary>
        public static DATA_OBJECT CreateEmpty()
        {
            return new DATA_OBJECT(string.Empty, DATA_OBJECT_ACCESS.OS_COMMAND, DATA_OBJECT_TYPE.VisibleString, 0x00, 0x00, string.Empty);
        }

    }


}
