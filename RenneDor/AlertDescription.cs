namespace RenneDor
{
    /// <summary>
    /// TLS alert descriptions (RFC 5246, 7.2).
    /// </summary>
    internal enum AlertDescription : byte
    {
        handshake_failure = 40
    }
}
