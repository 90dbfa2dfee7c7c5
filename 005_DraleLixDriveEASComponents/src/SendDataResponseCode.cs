namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// The drive's acknowledgement of a block sent with SendBinary.
    /// </summary>
    public enum SendDataResponseCode
    {
        /// <summary>Not sent (no connection).</summary>
        DOWNLOAD_RESPONSE_DATA_SEND,
        /// <summary>No reply in time.</summary>
        DOWNLOAD_RESPONSE_DATA_TIMEOUT,
        /// <summary>"ACK_DATA;" - block accepted.</summary>
        DOWNLOAD_RESPONSE_ACK_DATA,
        /// <summary>"ACK_ABRT0;" - abort acknowledged.</summary>
        DOWNLOAD_RESPONSE_ACK_ABORT,
        /// <summary>"NAC_DATA;" - block rejected.</summary>
        DOWNLOAD_RESPONSE_NACK_DATA,
        /// <summary>"NAC_CHCK;" - checksum mismatch.</summary>
        DOWNLOAD_RESPONSE_NACK_CHCK,
        /// <summary>"NAC_ABRT;" - abort rejected.</summary>
        DOWNLOAD_RESPONSE_NACK_ABRT,
        /// <summary>"ACK_CMPL;" - download complete.</summary>
        DOWNLOAD_RESPONSE_ACK_CMPL,
        /// <summary>Any other reply.</summary>
        DOWNLOAD_RESPONSE_INVALID_DATA
    }
}
