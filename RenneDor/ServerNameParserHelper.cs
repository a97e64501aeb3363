namespace RenneDor
{
    public class ServerNameParserHelper
    {
        internal byte[] GetHttpsAlert(ProtocolVersion version, AlertLevel level, AlertDescription description)
        {
            // A 5-byte record header with length 2, then level and description.
            return new byte[] { (byte)ContentType.alert, version.major, version.minor, 0, 2, (byte)level, (byte)description };
        }
    }
}
