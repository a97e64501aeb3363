namespace RenneDor
{
    public class ServerNameParser
    {
        public ParseResult TryParse(byte[] data, int length)
        {
            return new ParseResult() { ParseStatus = Status.NotTlsHandshake };
        }
    }
}
