// Stand-in drive (stubs/DriveSimulator): the hook through which binary input on a link (download packets, firmware records) reaches its handler.
namespace DriveSimulator
{
    /// <summary>
    /// Offered the bytes a link has received and not yet used (buffer[0..count)), before they are
    /// read as text commands. Returns the number of bytes it used as one binary packet (reply:
    /// what to send back, exactly, or null for nothing); 0 when the bytes are not binary input
    /// (the text parser takes them); a negative number when they start a binary packet that is
    /// not complete yet (the link waits for more bytes).
    /// </summary>
    public delegate int RawInputHandler(byte[] buffer, int count, out string reply);
}
