namespace RenneDor
{
    public class ServerNameParserHelper
    {
        internal byte[] GetHttpsAlert(ProtocolVersion version, AlertLevel level, AlertDescription description)
        {
            return new byte[] { 21, version.major, version.minor, 0, 2, (byte)level, (byte)description };
        }
    }
}
