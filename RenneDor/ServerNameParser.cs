using System.Text;

namespace RenneDor
{
    /// <summary>
    /// Reads the server name (SNI) from a TLS ClientHello held in a single handshake record.
    /// </summary>
    public class ServerNameParser
    {
        /// <summary>
        /// InsufficientData means the bytes seen stop short of the next needed field, so the caller
        /// can read more and retry.
        /// </summary>
        public ParseResult TryParse(byte[] data, int length)
        {
            ParseResult result = new ParseResult() { ParseStatus = Status.InsufficientData };

            if (length < 1)
            {
                return result;
            }
            if (data[0] != (byte)ContentType.handshake)
            {
                result.ParseStatus = Status.NotTlsHandshake;
                return result;
            }
            if (length < 5)
            {
                return result;
            }

            TlsRecordHeader record = new TlsRecordHeader()
            {
                type = (ContentType)data[0],
                version = new ProtocolVersion() { major = data[1], minor = data[2] },
                length = ReadUInt16(data, 3)
            };
            if (record.version.major != 3)
            {
                result.ParseStatus = Status.NotTlsHandshake;
                return result;
            }
            if (length < 6)
            {
                return result;
            }
            if (data[5] != (byte)HandshakeType.client_hello)
            {
                result.ParseStatus = Status.NotClientHello;
                return result;
            }
            if (length < 11)
            {
                return result;
            }

            // The handshake length is 24-bit big-endian and the body starts at 9 (5 record bytes
            // plus 4 handshake bytes), so data_length 508 gives end 517.
            TlsHandshakeHeader handshake = new TlsHandshakeHeader()
            {
                type = (HandshakeType)data[5],
                data_length = (uint)(data[6] << 16 | data[7] << 8 | data[8]),
                version = new ProtocolVersion() { major = data[9], minor = data[10] }
            };

            // the whole ClientHello must be here, and inside its record
            int end = 9 + (int)handshake.data_length;
            if (length < end || end > 5 + record.length)
            {
                return result;
            }

            // SSL 3.0 (and older) has no extensions
            if (handshake.version.major < 3 || (handshake.version.major == 3 && handshake.version.minor == 0))
            {
                result.ParseStatus = Status.ExtensionsNotSupported;
                return result;
            }

            // random, session id, cipher suites, compression methods
            int offset = 11 + 32;
            // Each length read past end returns end, so offset jumps beyond end and the check
            // below reports no extensions instead of reading outside the ClientHello. Example:
            // session id length 32 at 43 gives 76, cipher suites length 32 gives 110, one
            // compression method gives 112.
            offset += 1 + ReadByte(data, offset, end);
            offset += 2 + ReadUInt16(data, offset, end);
            offset += 1 + ReadByte(data, offset, end);
            if (offset + 2 > end)
            {
                result.ParseStatus = Status.ExtensionsNotPresent;
                return result;
            }

            // extensionsEnd is not clamped; the loop stops at once if it runs past end.
            int extensionsEnd = offset + 2 + ReadUInt16(data, offset);
            offset += 2;
            while (offset + 4 <= extensionsEnd && extensionsEnd <= end)
            {
                Extension extension = new Extension() { type = (ExtensionType)ReadUInt16(data, offset), data_length = ReadUInt16(data, offset + 2) };
                offset += 4;
                if (extension.type == ExtensionType.server_name && extension.data_length >= 5 && offset + extension.data_length <= extensionsEnd)
                {
                    // server name list length (2), name type (1, host_name = 0), name length (2), name
                    int nameLength = ReadUInt16(data, offset + 3);
                    // Only the first list entry is read, only if it is host_name, and an empty
                    // name is not a success.
                    if (data[offset + 2] == 0 && 5 + nameLength <= extension.data_length && nameLength > 0)
                    {
                        // Encoding.ASCII turns bytes above 0x7F into '?'.
                        result.ServerName = Encoding.ASCII.GetString(data, offset + 5, nameLength);
                        result.ParseStatus = Status.Success;
                        return result;
                    }
                }
                offset += extension.data_length;
            }

            // Also reached when an extension length stops the walk early.
            result.ParseStatus = Status.ServerNameExtNotPresent;
            return result;
        }

        /// <summary>
        /// Big-endian with no bounds check; callers keep offset + 1 inside end.
        /// </summary>
        private static ushort ReadUInt16(byte[] data, int offset)
        {
            return (ushort)(data[offset] << 8 | data[offset + 1]);
        }

        // a length field past the end of the ClientHello reads as a length that runs past it
        private static int ReadUInt16(byte[] data, int offset, int end)
        {
            return offset + 2 <= end ? ReadUInt16(data, offset) : end;
        }

        private static int ReadByte(byte[] data, int offset, int end)
        {
            return offset < end ? data[offset] : end;
        }
    }
}
