// Stand-in drive (stubs/DriveSimulator): the definition of one command mnemonic the stand-in drive knows.
namespace DriveSimulator
{
    /// <summary>
    /// What the interpreter knows about one mnemonic: scalar or array, writable or not, and
    /// whether it is an action that takes no value (BG, ST, SV, ...).
    /// </summary>
    public class VariableDefinition
    {
        #region Properties

        /// <summary>
        /// Two-letter mnemonic in upper case.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 0 for a scalar (no index allowed), otherwise the number of array elements (index 0 to Size - 1).
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// True when "NAME=value" is refused.
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// True for commands that act and hold no value (BG, ST, SV, LD, ...): a query answers "", a set is refused.
        /// </summary>
        public bool IsAction { get; set; }

        /// <summary>
        /// Value every element holds at start.
        /// </summary>
        public double DefaultValue { get; set; }

        #endregion

        #region Constructors

        public VariableDefinition(string name, int size, double defaultValue = 0, bool readOnly = false, bool isAction = false)
        {
            Name = name;
            Size = size;
            DefaultValue = defaultValue;
            ReadOnly = readOnly;
            IsAction = isAction;
        }

        #endregion
    }
}
