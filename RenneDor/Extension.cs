/*
 * Extension header fields: its ExtensionType code and a 16-bit data length.
 */
namespace RenneDor
{
    internal struct Extension
    {
        public ExtensionType type;
        public ushort data_length;
    }
}
