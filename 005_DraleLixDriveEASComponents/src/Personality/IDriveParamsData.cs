using System;

namespace DraleLix.Drive.EASComponents.Personality
{
    /// <summary>
    /// One entry of the personality's parameter table: a parameter, an array or a reserved
    /// buffer.
    /// </summary>
    public interface IDriveParamsData
    {
        /// <summary>
        /// The parameter name as the drive knows it
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The .NET type of one value
        /// </summary>
        Type ValueType { get; }
    }
}
