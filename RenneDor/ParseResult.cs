/*
 * Pairs a parse Status with a server name string in one value.
 */
namespace RenneDor
{
    public struct ParseResult
    {
        public Status ParseStatus;
        public string ServerName;
    };
}
