namespace DraleLix.Drive.EASComponents.Personality
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// This class responsible for parsing the personality of the drive
    /// Upon creation the class reads the xml personality file of the drive 
    /// and all the parameters and values are read.
    /// Using the instance of this object one can manually read/save parameters in Drive without
    /// the need to decalre the parameteres exceplictly.
    /// </summary>
    public class DrivePersonalityModel
    {
        #region variables
        /// <summary>
        /// Count the amount of the Reserved memory blocs in the drive personality file
        /// </summary>
        private int reserveParametersBufferCounter = 0;

        /// <summary>
        /// Theb firmware version of the drive
        /// </summary>
        private string deviceVersion = null;

        /// <summary>
        /// The Parameters of the drive divded by Groups
        /// </summary>
        private Dictionary<string, IDriveParamsData> _parameters = null;

        /// <summary>
        /// Information about the possible signals to record in the drive
        /// </summary>
        Dictionary<int, RecordingSignalSetup> _signalsMetaData = null;

        /// <summary>
        /// Holds the error descriptore
        /// </summary>
        Dictionary<int, string> _errors = null;
        #endregion variables

        #region ctor
        /// <summary>
        /// Ctor
        /// Create an instance of the drive parser object ready to parse a personality file of the drive
        /// </summary>
        public DrivePersonalityModel(string path)
        {
            XmlDocument driveConfig = new XmlDocument();
            XmlTextReader tr = new XmlTextReader(path);
            // A null resolver keeps the parser from fetching any external DTD or entity that the
            // file refers to.
            tr.XmlResolver = null;
            //Loading the Config File, into Driver Object XML.
            try
            {
                driveConfig.Load(tr);
            }
            catch(Exception ex)
            {
                // Any load failure comes back as a plain Exception holding only the inner message,
                // so the original exception type and stack trace are lost.
                throw new Exception("Cannot parse personality file. Exception = " + ex.Message);
            }
            finally
            {
                tr.Close();
            }

            // Parse version.h block
            ReadVersion(driveConfig);

            //parse personality file
            _parameters = new Dictionary<string, IDriveParamsData>();
            // This runs before the recorder signals and errors are read, and a missing or empty
            // version.h node throws, so the later blocks are never reached.
            ReadParametersAndArrays(driveConfig);

            _signalsMetaData = new Dictionary<int, RecordingSignalSetup>();
            ReadRecorderSignals(driveConfig);

            // The dictionary has to exist before ReadErrors runs, because ReadErrors adds entries
            // through the Errors property.
            _errors = new Dictionary<int, string>();    //  Parse all the error descriptions

            ReadErrors(driveConfig);
        }
        #endregion ctor

        #region properties
        /// <summary>
        /// Return the firmware version of the drive that contains the loaded personality
        /// </summary>
        public string DeviceVersion
        {
            get
            {
                return deviceVersion;
            }
        }

        /// <summary>
        /// Return the drive personality parameters grouped as specified to the drive
        /// </summary>
        public Dictionary<string, IDriveParamsData> Parameters
        {
            get
            {
                return _parameters;
            }
        }

        /// <summary>
        /// Returns List of all the Group names
        /// </summary>
        /// <returns></returns>
        public List<String> GetAllGroups()
        {
            List<string> returnValue = new List<string>();

            // Groups keep their first-seen order, which follows dictionary enumeration. Null
            // groups are skipped; an empty string is kept as a group.
            foreach (IDriveParamsData param in Parameters.Values)
            {
                if (param is DriveParameterModel)
                {
                    string group = (param as DriveParameterModel).Group;
                    if (group != null && !returnValue.Contains(group))
                    {
                        returnValue.Add(group);
                    }
                }
                else if (param is DriveStructureArray)
                {
                    if ((param as DriveStructureArray).DriveParameters != null)
                    {
                        foreach (DriveParameterModel paramArray in (param as DriveStructureArray).DriveParameters)
                        {
                            string group = paramArray.Group;
                            if (group != null && !returnValue.Contains(group))
                            {
                                returnValue.Add(group);
                            }
                        }
                    }
                }
                else if (param is DriveSimpleArray)
                {
                    string group = (param as DriveSimpleArray).Group;
                    if (group != null && !returnValue.Contains(group))
                    {
                        returnValue.Add(group);
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Return the avaiable Signal
        /// </summary>
        public Dictionary<int, RecordingSignalSetup> SignalsMetaData
        {
            get
            {
                return _signalsMetaData;
            }
        }

        /// <summary>
        /// Return the drive personality errors descirption
        /// </summary>
        public Dictionary<int, string> Errors
        {
            get
            {
                return _errors;
            }
        }
        #endregion properties

        #region xml parsers

        /// <summary>
        /// Read the version of the drive's firmware
        /// </summary>
        /// <param name="xmlDoc"></param>
        private void ReadVersion(XmlDocument xmlDoc)
        {
            XmlNode node = xmlDoc.SelectSingleNode("ROOT/version");
            if(node != null)
            {
                deviceVersion = node.InnerText;
            }
        }

        /// <summary>
        /// Read the version definition from the personality file
        /// </summary>
        /// <param name="xmlDoc"></param>
        private void ReadParametersAndArrays(XmlDocument xmlDoc)
        {
            XmlNode nodeV = xmlDoc.SelectSingleNode("ROOT/version.h");
            if (nodeV == null)
            {
                throw new Exception("Cannot parse personality file. Node version.h was not found");
            }
            string version_h = nodeV.InnerText;     // Get  all contents from "version.h"
            if (string.IsNullOrEmpty(version_h))
            {
                throw new Exception("Cannot parse personality file. Node version.h has no content");
            }

            // Any line that starts with '}' is cut down to just "}", which drops a typedef alias
            // written after the brace, so the later split on braces sees a clean block end.
            string[] lines = version_h.Split(new char[] { '\n', '\r' });
            for (int i = 0; i < lines.Count(); i++)
            {
                if (lines[i].StartsWith("}"))
                {
                    lines[i] = "}";
                }
            }

            // After this split the parts alternate between header text (the enum, struct or
            // typedef name) and body text, so a header always comes just before the body it names.
            string[] parts = string.Join("\n", lines).Split(new char[] { '{', '}' });     // Splitting data to blocks.
            if (parts.Count() < 2)
            {
                throw new Exception("Cannot parse personality file. Node version.h has no data blocks");
            }

            // The counter is reset here so that reserved buffer names start at Reserved1 on every
            // parse.
            this.reserveParametersBufferCounter = 0;
            string partType = null; // Sorting out Part.

            // Processing of each block.
            foreach (string part in parts)
            {
                string partStart = part.TrimStart(new char[] { ' ', '\r', '\n', '\t', ';' });
                // Preprocessor and comment lines before a block's header are passed over.
                while ((partStart.StartsWith("#") || partStart.StartsWith("/") || partStart.StartsWith("*")) && partStart.Contains("\n"))
                {
                    partStart = partStart.Substring(partStart.IndexOf('\n')).TrimStart(new char[] { ' ', '\r', '\n', '\t', ';' });
                }

                if (partStart.StartsWith("enum") || partStart.StartsWith("struct") || partStart.StartsWith("typedef"))
                {
                    // The keywords are stripped so that partType holds only the type name, which
                    // the next parts are matched against.
                    partType = partStart.Replace("enum", "").Replace("struct", "").Replace("typedef", "").Trim();
                }
                else if (partType.Contains("CUserParameters"))
                {
                    string[] items = part.Split(new char[] { '\r', '\n' });

                    items = items.Where(s => !String.IsNullOrWhiteSpace(s)).ToArray();

                    foreach (string item in items)       // Work on each parameter
                    {
                        IDriveParamsData parameter = this.ParseParameterLine(item);

                        if (parameter != null)      // Check if it is parameter (not array).
                        {
                            // Parameter names must be unique: a second entry with the same name
                            // throws out of the constructor.
                            this.Parameters.Add(parameter.Name, parameter);
                        }
                    }

                    // partType is cleared so that only the one body right after the
                    // CUserParameters header is read as parameters.
                    partType = null;      // End of work with the block. 
                }
                else
                {   // Its not Parameters or Reserved Buffer.
                    string[] items = part.Split(new char[] { '\r', '\n' });

                    foreach (string item in items)       // Work on each parameter
                    {
                        if (string.IsNullOrWhiteSpace(item))
                        {
                            continue;
                        }
                        // Every line of any other block is parsed as a struct member. Lines whose
                        // last '_' or '=' field is not a number come back null and are skipped.
                        IDriveParamsData driveParam = this.ParseParameterLine(item, true);

                        if (driveParam != null)     // Check if it is parameter (not array).
                        {
                            // A block is attached to the DriveStructureArray whose EnumName equals
                            // the block's type name. This only works because CUserParameters,
                            // which creates those arrays, appears earlier in the file.
                            DriveStructureArray array = this.GetMatchingDriveStructureArray(partType);      // try to find the Array.
                            if (array == null)
                            {
                                continue; // could not find matching array
                            }

                            DriveParameterModel paramModel = driveParam as DriveParameterModel;
                            paramModel.ValueType = array.ValueType;             // set value type
                            // Only the text before the first '[' is replaced by the array's name.
                            // For example, "Foo[3]" under an array named "Bar" becomes "Bar[3]".
                            string[] temp = paramModel.Name.Split(new char[] { '[' });      //Parameter Name templete, some names are not standered.
                            temp[0] = array.Name;                                //Build The Parameter Full Name
                            paramModel.Name = string.Join("[", temp);

                            array.DriveParameters.Add(paramModel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// return matching array to name
        /// </summary>
        /// <param name="structName"></param>
        /// <returns></returns>
        private DriveStructureArray GetMatchingDriveStructureArray(string structName)
        {
            // The first match wins, and the search is linear over all parameters for every struct
            // member line.
            foreach (IDriveParamsData param in _parameters.Values)
            {
                if (param is DriveStructureArray)
                {
                    var array = param as DriveStructureArray;
                    if (array.EnumName == structName)
                    {
                        return array;
                    }
                }
            }

            return null;        // did not find match
        }

        /// <summary>
        /// Parse the paramters into objects
        /// By calling this funcion multiple times you can parse the personaliy of the drive.
        /// </summary>
        /// <param name="str">the personaliy file content </param>
        /// <param name="isStructParam">specify iff the parametsers in structs or not</param>
        /// <returns>and instance of the parameter object</returns>
        /// <example>
        ///   IDriveParamsData parameter = this.ParseParameterLine(item);
        ///   if (parameter != null)      // Check if it is parameter (not array).
        ///   {
        ///       this.Parameters.Add(parameter.Name, parameter);
        ///   }
        ///   //== OR ==//
        ///    IDriveParamsData driveParam = this.ParseParameterLine(item, true);
        ///    if (driveParam != null)     // Check if it is parameter (not array).
        ///    {
        ///        DriveStructureArray array = this.GetMatchingDriveStructureArray(partType);      // try to find the Array.
        ///        if (array == null)
        ///        {
        ///            continue; // could not find matching array
        ///        }
        ///        DriveParameterModel paramModel = driveParam as DriveParameterModel;
        ///        paramModel.ValueType = array.ValueType;             // set value type
        ///     }
        /// </example>
        private IDriveParamsData ParseParameterLine(string str, bool isStructParam = false)
        {
            string argCode = string.Empty;
            string argHelp = string.Empty;
            string argGroup = string.Empty;
            string argView = string.Empty;
            string argEdit = string.Empty;
            string argGrade = string.Empty;
            string argDefault = string.Empty;
            string argEnum = string.Empty;
            string argSize = null;
            string argType = null;

            try
            {
                // Split arguments.
                string[] parts = str.Split(new char[] { ',', '/' });

                // Split arguments.
                if (!isStructParam)
                {
                    // For a declaration with no '[' , i is 0 and j is -1, and the size defaults to
                    // "1". For example, "int16 Speed[4]" gives the size "4" and the type "int16".
                    int i = parts[0].IndexOf('[') + 1;
                    int j = parts[0].IndexOf(']');
                    if (j == -1)
                    {
                        argSize = "1";
                    }
                    else
                    {
                        argSize = parts[0].Substring(i, j - i);
                    }
                    // The type is every word before the name, e.g. "long long" in "long long Pos;".
                    string declaration = parts[0].Split(new char[] { '[', ';' })[0].Trim();
                    argType = declaration.Substring(0, declaration.LastIndexOf(' ') + 1).Replace("\\", " ").Replace("\"", " ").Trim();
                    parts[0] = string.Empty;
                }
                else
                {
                    // For example, "ABC_DEF = 3" splits into {"ABC","DEF ","3"} and becomes the
                    // code "ABC[3]".
                    string[] args = parts[0].Split(new char[] { '_', '=' });

                    // first checking if this is a valid structure
                    int index;
                    bool isNum = int.TryParse(args[args.Count() - 1], out index);

                    if (!isNum)
                    {
                        return null;
                    }

                    argCode = string.Format("{0}[{1}]", args[0].Trim(), args[args.Count() - 1].Trim());
                    parts[0] = string.Empty;
                }

                // Process arguments.
                foreach (string part in parts)
                {
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        // TrimStart with an empty array trims whitespace. This matters because
                        // each part usually starts with a space after the comma.
                        string trimmedPart = part.TrimStart(new char[] { });

                        if (trimmedPart.StartsWith("Help") == true)
                        {
                            // Only the text between the first and second '=' is kept, so a value
                            // that itself holds '=' is cut short. A key with no '=' throws, which
                            // drops the whole line.
                            argHelp = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                        else if (trimmedPart.StartsWith("Group") == true)
                        {
                            argGroup = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                        else if (trimmedPart.StartsWith("View") == true)
                        {
                            argView = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                        else if (trimmedPart.StartsWith("Edit") == true)
                        {
                            argEdit = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                        else if (trimmedPart.StartsWith("Code") == true)
                        {
                            argCode = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                        else if (trimmedPart.StartsWith("Enum") == true)
                        {
                            argEnum = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                        else if (trimmedPart.StartsWith("Product") == true)
                        {
                            // The product value is parsed but never stored.
                            string argProduct = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                        else if (trimmedPart.StartsWith("Grade") == true)
                        {
                            argGrade = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                        else if (trimmedPart.StartsWith("Default") == true)
                        {
                            argDefault = trimmedPart.Split(new char[] { '=' })[1].Replace("\\", " ").Replace("\"", " ").Trim();
                        }
                    }
                }

                // Build Object.
                // Result can be: Class for reserved area, array of drive params that has a number as the last char, 
                // or parameter, which holds all argumant that was proccessed.

                if (argCode.ToLower() == "none")
                {
                    // Reserved Memory segments
                    return new DriveReservedBuffer("Reserved" + (++reserveParametersBufferCounter), argHelp, int.Parse(argSize), argGroup, ToType(argType));
                }
                else if (argEnum == "ENUM_NONE")
                {   // Arrays, Not simple string arrays
                    return new DriveSimpleArray(argCode, argHelp, int.Parse(argSize), argGroup, ToType(argType));
                }
                else if (argEnum == "")
                {   // Simple string arrays
                    int n;
                    // A size of 1, or one that does not parse, makes a single parameter. Edit and
                    // View are true only for a value of "yes", in any case.
                    if (int.TryParse(argSize, out n) && n > 1)                              // check for array types
                    {
                        return new DriveSimpleArray(argCode, argHelp, n, argGroup, ToType(argType));
                    }
                    // Single Parameter
                    return new DriveParameterModel(argCode, argHelp, argGroup, argGrade, argDefault, ToType(argType), argEdit.ToLower() == "yes", argView.ToLower() == "yes");
                }
                else
                {   // Structures Arrays
                    //Data structures arrays
                    return new DriveStructureArray(argCode, argHelp, int.Parse(argSize), ToType(argType), argEnum);
                }
            }
            catch (Exception)
            {
                // Every malformed line is dropped silently. The caller only sees null, with no
                // reason given.
                return null;    // just Ignore this item.
            }
        }

        /// <summary>
        /// Convert given string to form the personality
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private Type ToType(string type)
        {
            if (type == null)
            {
                return null;
            }
            // Names the switch does not know give a null type rather than an error.
            switch (type.ToLower())
            {
                case "int16":
                    return typeof(Int16);
                case "int32":
                    return typeof(Int32);
                case "uint16":
                    return typeof(UInt16);
                case "uint32":
                    return typeof(UInt32);
                // "long" maps to 32 bits and "long long" to 64 bits, which matches a 32-bit C
                // target.
                case "long":
                    return typeof(Int32);
                case "short":
                    return typeof(Int16);
                case "float32":
                    return typeof(Single);
                case "float":
                    return typeof(float);
                case "long long":
                    return typeof(Int64);
                default:
                    return null;
            }
        }

        private void ReadErrors(XmlDocument xmlDoc)
        {
            XmlNode nodeE = xmlDoc.SelectSingleNode("ROOT/Text_10");    // Get node with Error descriptions.
            if (nodeE == null)
            {
                throw new Exception("Error block missing in Single Axis Personality file.");
            } 
            string errors = nodeE.InnerText;
            // Lines are split only on '\n', so a trailing '\r' is left in and then removed by
            // Trim.
            string[] lines = errors.Split(new char[] { '\n' });
            int errorCode;
            string[] items;
            foreach (string line in lines)
            {
                errorCode = -1;
                items = line.Split(new char[] { ',' });

                // Only the first description of a repeated code is kept. The description is
                // everything after the first comma, so commas inside it are preserved.
                if (items.Length > 1 && int.TryParse(items[0].Trim(), out errorCode) && Errors.ContainsKey(errorCode) == false)
                {
                    // Add error desc to collection
                    Errors.Add(errorCode, line.Substring((line.IndexOf(',') + 1)).Trim());
                }
            }
        }

        /// <summary>
        /// Get from Personality File the possible Recorder Singnals.
        /// This method have no effect on the Drive or local settings to the Recorder module, Its only for Warning If something is wrong.
        /// </summary>
        /// <returns></returns>
        private bool ReadRecorderSignals(XmlDocument xmlDoc)
        {
            try
            {

                XmlNode nodeROOT = xmlDoc.SelectSingleNode("ROOT");     // Get root node.
                if (nodeROOT == null)
                {
                    return false;
                }
                XmlNode nodeV = nodeROOT.SelectSingleNode("Vectors.ini");       //Find Vectors.ini node.
                if (nodeV == null)
                {
                    return false;
                }

                // Process recorder vectors
                string recVectors = nodeV.InnerText;
                this.ParseRecorderVectors(recVectors);
            }
            catch (Exception ex)
            {
                // Any parse error here is rethrown as a plain Exception, so a bad Vectors.ini
                // aborts the constructor. A missing node only returns false, and that result is
                // ignored.
                throw new Exception("Error in Read Drive Recorder Singnals From Personality Exception = " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Parse the vector data from the personality into objects holding singals data
        /// </summary>
        /// <param name="recVectors">the Vector data from the personality</param>
        private void ParseRecorderVectors(string recVectors)
        {
            string[] lines = recVectors.Split(new char[] { '\n' });

            //Loop for aaddign singal objects
            for (int i = 0; i < lines.Length; i++)
            {
                // Only lines that begin exactly with '{' are signal rows; leading whitespace
                // causes the row to be skipped.
                if (lines[i].Length > 0 && lines[i].Substring(0, 1).Equals("{"))
                {
                    string line = lines[i];

                    // 1. remove character "{"
                    // 2. remove character "}"
                    // 3. split string based on ","

                    char[] delimiterChars = { '{', ',', '}' };
                    string[] splittedLine = line.Split(delimiterChars);

                    // A row needs at least five fields after the split, or indexing throws. Index
                    // values of 0 or below are ignored.
                    int recIndex = ParseInt32(splittedLine[1]);
                    if (recIndex > 0)
                    {
                        int typeID = ParseInt32(splittedLine[2]);
                        int typeSize = ParseInt32(splittedLine[3]);

                        string recName = splittedLine[4];
                        recName = recName.Trim();

                        RecordingSignalSetup metaData = new RecordingSignalSetup();
                        metaData.SignalIndex = recIndex;
                        metaData.SignalSize = typeSize;
                        metaData.SignalType = typeID;
                        metaData.Name = recName;
                        // The classification and category are only taken when the row splits into
                        // exactly 8 fields, for example "{1,2,4,Name,Cls,Cat}" followed by
                        // trailing text.
                        if (splittedLine.Length == 8)
                        {
                            metaData.Classification = splittedLine[5];
                            metaData.CategoryName = splittedLine[6];
                        }
                        // The first row for each signal index wins, and later duplicates are
                        // ignored.
                        if (this._signalsMetaData.ContainsKey(metaData.SignalIndex) == false)
                            this._signalsMetaData.Add(metaData.SignalIndex, metaData);
                    }
                }
            }
        }

        /// <summary>
        /// Convert given input to  int32
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private int ParseInt32(string str)
        {
            // NumberStyles.Any allows surrounding whitespace, signs and separators, all read with
            // invariant culture.
            return int.Parse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
        }
        #endregion xml parsers

        #region general
        /// <summary>
        /// Get the description of an error by code
        /// </summary>
        /// <param name="errorCode">Error code</param>
        /// <returns>the error description</returns>
        public String GetErrorDescription(int errorCode)
        {
            // An unknown code throws instead of returning a default text.
            if (Errors.ContainsKey(errorCode) == true)
                return Errors[errorCode];

            throw new Exception("Error Code not found in the Errors collection");
        }
        #endregion general
    }

    #region objects
    /// <summary>
    /// Multi parameter
    /// </summary>
    public class DriveSimpleArray : IDriveParamsData
    {
        #region variables
        private String name;
        private String help;
        private Int32 size;
        private String group;
        private Type valueType;
        #endregion variables

        #region ctor
        public DriveSimpleArray(String name, String help, Int32 size, String group, Type type)
        {
            this.name = name;
            this.help = help;
            this.size = size;
            this.group = group;
            this.valueType = type;
        }
        #endregion ctor

        #region properties
        /// <summary>
        ///  Parameter Name
        /// </summary>
        public String Name
        {
            get
            {
                return name;
            }
            internal set
            {
                name = value;
            }
        }

        /// <summary>
        /// Parameter Description
        /// </summary>
        public String Help
        {
            get
            {
                return help;
            }
            internal set
            {
                help = value;
            }
        }

        /// <summary>
        /// Array size
        /// </summary>
        public Int32 Size
        {
            get
            {
                return size;
            }
            internal set
            {
                size = value;
            }
        }
        /// <summary>
        /// A simple array always reports that it is viewable and editable, whatever the file says.
        /// </summary>
        public bool View
        {
            get
            {
                return true;
            }
        }
        public bool Edit
        {
            get
            {
                return true;
            }
        }
        public String Group
        {
            get
            {
                return group;
            }
            internal set
            {
                group = value;
            }
        }
        public Type ValueType
        {
            get
            {
                return valueType;
            }
            internal set
            {
                valueType = value;
            }
        }
        #endregion properties
    }

    /// <summary>
    /// Multi parameter of a struct
    /// </summary>
    public class DriveStructureArray : IDriveParamsData
    {
        #region variables
        private String name;
        private String help;
        private Int32 size;
        private Type valueType;
        private String enumName;
        private List<DriveParameterModel> driveParameters;
        #endregion variables

        #region ctor
        public DriveStructureArray(String name, String help, Int32 size, Type type, String enumName)
        {
            this.name = name;
            this.help = help;
            this.size = size;
            this.valueType = type;
            this.enumName = enumName;
        }
        #endregion ctor

        #region properties
        /// <summary>
        ///  Parameter Name
        /// </summary>
        public String Name
        {
            get
            {
                return name;
            }
            internal set
            {
                name = value;
            }
        }
        /// <summary>
        /// Parameter Description
        /// </summary>
        public String Help
        {
            get
            {
                return help;
            }
            internal set
            {
                help = value;
            }
        }
        /// <summary>
        /// Array size
        /// </summary>
        public Int32 Size
        {
            get
            {
                return size;
            }
            internal set
            {
                size = value;
            }
        }
        /// <summary>
        /// Data values type
        /// </summary>
        public Type ValueType
        {
            get
            {
                return valueType;
            }
            internal set
            {
                valueType = value;
            }
        }
        /// <summary>
        /// Enum Connected to defenition
        /// </summary>
        public String EnumName
        {
            get
            {
                return enumName;
            }
            internal set
            {
                enumName = value;
            }
        }
        /// <summary>
        ///  List of Parameters in structure array
        /// </summary>
        public List<DriveParameterModel> DriveParameters
        {
            get
            {
                // The list is created on first access, so callers never see null unless it was set
                // to null internally.
                if (driveParameters == null)
                {
                    driveParameters = new List<DriveParameterModel>();
                }
                return driveParameters;
            }
            internal set
            {
                driveParameters = value;
            }
        }
        #endregion properties
    }

    /// <summary>
    /// Used to contain all the recoreding singnals description inside the personality
    /// </summary>
    public class RecordingSignalSetup
    {
        /// <summary>
        /// Idex of the singal
        /// </summary>
        public Int32 SignalIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Type of the singal
        /// </summary>
        public Int32 SignalType
        {
            get;
            set;
        }

        /// <summary>
        /// Size of the singal
        /// </summary>
        public Int32 SignalSize
        {
            get;
            set;
        }

        /// <summary>
        /// singal name
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// The singals category
        /// </summary>
        public string CategoryName
        {
            get;
            set;
        }

        /// <summary>
        /// Classification of the singal
        /// </summary>
        public string Classification
        {
            get;
            set;
        }

    }

    #endregion objects
}
