namespace ZIP.Zip
{
    /// <summary>
    /// One entry of a zip archive read by ZipInputStream
    /// </summary>
    public class ZipEntry
    {
        internal ZipEntry(long size, bool isFile)
        {
            Size = size;
            IsFile = isFile;
        }

        /// <summary>
        /// The uncompressed size in bytes
        /// </summary>
        public long Size { get; private set; }

        /// <summary>
        /// True for a file, false for a folder
        /// </summary>
        public bool IsFile { get; private set; }
    }
}
