/*
 * Callback signature given a byte buffer and the count of bytes read.
 */
namespace RenneDor
{
    public delegate void DataReceivedHandler(byte[] data, int bytesRead);
}
