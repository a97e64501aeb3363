namespace LandeTroCache
{
    using System;
    using System.Text;

    /// <summary>
    /// Hands a stored response to HTTPDialog in pieces (the head, then the payload in blocks), or,
    /// for a revalidation, turns the request it is given into a conditional one.
    /// </summary>
    public class ResponseTransmittor
    {
        private const int BlockSize = 65536;

        private byte[] response;
        private int headLength;
        private int position;
        private string conditionalHeaders;

        /// <summary>A transmittor for a stored response (head and payload).</summary>
        internal ResponseTransmittor(byte[] response, int headLength)
        {
            this.response = response;
            this.headLength = headLength;
        }

        /// <summary>A transmittor that adds these header lines ("Name: value\r\n"...) to the request it is given.</summary>
        internal ResponseTransmittor(string conditionalHeaders)
        {
            this.conditionalHeaders = conditionalHeaders;
        }

        /// <summary>
        /// Stored response: gives the head in data/size (no payload) on the first call, then the payload
        /// in blocks (data and payload are the same bytes); true with the last piece.
        /// Revalidation: data/size hold the client's request and come back as the conditional request; true.
        /// </summary>
        public bool Transmit(ref byte[] data, ref int size, ref byte[] payload, ref int payloadSize)
        {
            if (conditionalHeaders != null)
            {
                string request = Encoding.ASCII.GetString(data, 0, size);
                int lineEnd = request.IndexOf("\r\n", StringComparison.Ordinal);
                byte[] added = Encoding.ASCII.GetBytes(conditionalHeaders);
                byte[] result = new byte[size + added.Length];
                Array.Copy(data, 0, result, 0, lineEnd + 2);
                Array.Copy(added, 0, result, lineEnd + 2, added.Length);
                Array.Copy(data, lineEnd + 2, result, lineEnd + 2 + added.Length, size - lineEnd - 2);
                data = result;
                size = result.Length;
                payload = null;
                payloadSize = 0;
                return true;
            }

            if (position == 0)
            {
                data = new byte[headLength];
                Array.Copy(response, 0, data, 0, headLength);
                payload = null;
                payloadSize = 0;
                position = headLength;
            }
            else
            {
                int count = Math.Min(BlockSize, response.Length - position);
                data = new byte[count];
                Array.Copy(response, position, data, 0, count);
                payload = data;
                payloadSize = count;
                position += count;
            }
            size = data.Length;
            return position >= response.Length;
        }

        public void Close()
        {
            response = null;
        }
    }
}
