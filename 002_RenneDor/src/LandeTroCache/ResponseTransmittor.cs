namespace LandeTroCache
{
    public class ResponseTransmittor
    {
        public bool Transmit(ref byte[] data, ref int size, ref byte[] payload, ref int payloadSize)
        {
            size = 0;
            payloadSize = 0;
            return true;
        }

        public void Close()
        {
        }
    }
}
