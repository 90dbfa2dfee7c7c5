using System;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Helpers for enum values.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// The text of an enum member from Properties.LibraryErrorDescriptions under the key
        /// "TypeName_MemberName" (e.g. "LibraryErrorCodes_TimeoutError"). A member without a text
        /// gives its name, an undefined value its number.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            string text = LibraryErrorDescriptions.ResourceManager.GetString(value.GetType().Name + "_" + value, LibraryErrorDescriptions.Culture);
            return string.IsNullOrEmpty(text) ? value.ToString() : text;
        }
    }
}
