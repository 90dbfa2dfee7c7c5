using System;

namespace DraleLix.Drive.EASComponents.ProductInfo
{
    /// <summary>
    /// What went wrong while reading the product info; the loader still returns defaults.
    /// </summary>
    [Flags]
    public enum ProductInfoLoadErrors
    {
        /// <summary>Read and recognised.</summary>
        None = 0,
        /// <summary>The version query failed (no reply or a drive error).</summary>
        VersionNotRead = 1,
        /// <summary>The version reply named no known hardware family.</summary>
        UnknownHardwareType = 2
    }
}
