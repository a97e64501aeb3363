/*
 * Handshake header fields: message type, data length and protocol version.
 */
namespace RenneDor
{
    internal struct TlsHandshakeHeader
    {
        public HandshakeType type;
        public uint data_length;
        public ProtocolVersion version;
    }
}
