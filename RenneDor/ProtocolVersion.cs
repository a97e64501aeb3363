/*
 * Protocol version stored as two bytes, major then minor.
 */
namespace RenneDor
{
    internal struct ProtocolVersion
    {
        public byte major, minor;
    }
}
