/*
 * Two data holders implementing IDriveParamsData. One describes a configurable drive parameter
 * with help text, group, grade, default value and value type; the other describes a reserved RAM
 * buffer with a size. Each constructor copies its arguments into private fields, and the setters
 * are internal, so only this assembly can change them after construction.
 */
using System;

namespace DraleLix.Drive.EASComponents.Personality
{
	/// <summary>
	/// DriveParameter Model, holds all available parameters to configure.
	/// </summary>
	public class DriveParameterModel : IDriveParamsData
	{
		private String name;
		private String help;
		private String group;
		private String grade;
		/// <summary>
		/// Held as object; nothing here checks it against valueType.
		/// </summary>
		private Object defaultValue;
		private Type valueType;
		private bool view;
		private bool edit;

		/// <summary>
		/// The argument order is edit then view, the reverse of the field order, so swapping two
		/// bool arguments at a call site silently swaps the flags.
		/// </summary>
		public DriveParameterModel(String name, String help, String group, String grade, Object defaultValue,
			Type valueType, bool edit, bool view)
		{
			this.name = name;
			this.help = help;
			this.group = group;
			this.grade = grade;
			this.defaultValue = defaultValue;
			this.valueType = valueType;
			this.edit = edit;
			this.view = view;
		}

		/// <summary>
		/// Parameter name as in Motion ware.
		/// </summary>
		public String Name
		{
			get { return name; }
			// Code outside this assembly can read the name but not change it.
			internal set { name = value; }
		}

		/// <summary>
		/// Description for the parameter.
		/// </summary>
		public String Help
		{
			get { return help; }
			internal set { help = value; }
		}

		/// <summary>
		/// Group the parameter belongs to.
		/// </summary>
		public String Group
		{
			get { return group; }
			internal set { group = value; }
		}

		/// <summary>
		/// Grade of the paramter.
		/// </summary>
		public String Grade
		{
			get { return grade; }
			internal set { grade = value; }
		}

		/// <summary>
		/// Value of the parameter.
		/// </summary>
		public Object DefaultValue
		{
			get { return defaultValue; }
			internal set { defaultValue = value; }
		}

		/// <summary>
		/// Type os the parameter's value.
		/// </summary>
		public Type ValueType
		{
			get { return valueType; }
			internal set { valueType = value; }
		}

		public bool View
		{
			get { return view; }
			internal set { view = value; }
		}

		public bool Edit
		{
			get { return edit; }
			internal set { edit = value; }
		}
	}

    /// <summary>
    /// A class to represent reserved RAM buffers.
    /// </summary>
    public class DriveReservedBuffer:IDriveParamsData
    {
        private string name;
        private string help;
        private int size;
        private string group;
        private Type valueType;

        /// <summary>
        /// The last argument becomes ValueType.
        /// </summary>
        public DriveReservedBuffer(string name, string help, int size, string group,Type type)
        {
            this.name = name;
            this.help = help;
            this.size = size;
            this.group = group;
            this.valueType = type;
        }

        public String Name
        {
            get { return name; }
            internal set { name = value; }
        }

        public String Help
        {
            get { return help; }
            internal set { help = value; }
        }

        /// <summary>
        /// Size is stored as given, with no range check.
        /// </summary>
        public int Size 
        {
            get { return size; }
            internal set { size = value; }
        }

        /// <summary>
        /// A reserved buffer is never shown or editable: View and Edit are fixed at false and have
        /// no setters.
        /// </summary>
        public bool View 
        {
            get { return false; }
        }

        public bool Edit 
        {
            get { return false; }
        }

        public String Group 
        {
            get { return group; }
            internal set { group = value; }
        }

        public Type ValueType 
        {
            get { return valueType; }
            internal set { valueType = value; }
        }
    }

}
