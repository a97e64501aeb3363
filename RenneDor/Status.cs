/*
 * Byte result codes for a ClientHello parse: six failure reasons, then Success.
 */
namespace RenneDor
{
    public enum Status : byte
    {
        InsufficientData = 0,
        NotTlsHandshake = 1,
        NotClientHello = 2,
        ExtensionsNotSupported = 3,
        ExtensionsNotPresent = 4,
        ServerNameExtNotPresent = 5,
        Success = 6
    }
}
