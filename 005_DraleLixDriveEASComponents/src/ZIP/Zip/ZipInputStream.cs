using System;
using System.IO;
using System.IO.Compression;

namespace ZIP.Zip
{
    /// <summary>
    /// Reads the entries of a zip archive one after the other: GetNextEntry moves to the next
    /// entry (null at the end) and Read returns that entry's uncompressed bytes. Built on
    /// System.IO.Compression.ZipArchive; the archive stream must be seekable.
    /// </summary>
    public class ZipInputStream : Stream
    {
        private readonly ZipArchive _archive;
        private int _nextIndex;
        private Stream _entryStream;

        public ZipInputStream(Stream baseStream)
        {
            _archive = new ZipArchive(baseStream, ZipArchiveMode.Read, true);
        }

        /// <summary>
        /// Moves to the next entry and returns it, or null when there are no more entries
        /// </summary>
        public ZipEntry GetNextEntry()
        {
            CloseEntry();
            if (_nextIndex >= _archive.Entries.Count)
            {
                return null;
            }
            ZipArchiveEntry entry = _archive.Entries[_nextIndex++];
            bool isFile = !entry.FullName.EndsWith("/") && !entry.FullName.EndsWith("\\");
            if (isFile)
            {
                _entryStream = entry.Open();
            }
            return new ZipEntry(entry.Length, isFile);
        }

        /// <summary>
        /// Reads uncompressed bytes of the current entry; it fills the buffer up to count unless
        /// the entry ends first, and returns 0 when there is no current file entry.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_entryStream == null)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                int read = _entryStream.Read(buffer, offset + total, count - total);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        private void CloseEntry()
        {
            if (_entryStream != null)
            {
                _entryStream.Dispose();
                _entryStream = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseEntry();
                _archive.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Stream Members

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        #endregion
    }
}
