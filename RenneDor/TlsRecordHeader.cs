/*
 * Record header fields: content type, protocol version and 16-bit length.
 */
namespace RenneDor
{
    internal struct TlsRecordHeader
    {
        public ContentType type;
        public ProtocolVersion version;
        public ushort length;
    }
}
