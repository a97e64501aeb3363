/*
 * Byte codes for the two TLS alert levels, warning and fatal.
 */
namespace RenneDor
{
    internal enum AlertLevel : byte
    {
        warning = 1,
        fatal = 2
    }
}
