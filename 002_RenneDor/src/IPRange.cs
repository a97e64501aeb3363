namespace CommonDefinitions
{
    using System.Net;

    /// <summary>
    /// A range of IPv4 addresses, from First to Last inclusive, as the configuration writes it.
    /// </summary>
    public class IPRange
    {
        public string First;
        public string Last;

        public static bool IsInRange(string ip, IPRange range)
        {
            return false;
        }
    }
}
