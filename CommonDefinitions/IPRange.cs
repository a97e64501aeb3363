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
            IPAddress address, first, last;
            if (range == null || !IPAddress.TryParse(ip, out address) ||
                !IPAddress.TryParse(range.First, out first) || !IPAddress.TryParse(range.Last, out last))
            {
                return false;
            }

            return Compare(first, address) <= 0 && Compare(address, last) <= 0;
        }

        // addresses of one family compare byte by byte; one of another family is never in range
        private static int Compare(IPAddress a, IPAddress b)
        {
            byte[] x = a.GetAddressBytes(), y = b.GetAddressBytes();
            if (x.Length != y.Length)
                return x.Length - y.Length;

            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                    return x[i] - y[i];
            }

            return 0;
        }
    }
}
