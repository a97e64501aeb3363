/*
 * Byte codes for the four TLS record content types, 20 to 23.
 */
namespace RenneDor
{
    internal enum ContentType : byte
    {
        change_cipher_spec = 20,
        alert = 21,
        handshake = 22,
        application_data = 23
    }
}
