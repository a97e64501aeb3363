/*
 * Callback with a byte buffer and count, shaped like OnSendingDataToClient.
 */
namespace RenneDor
{
    public delegate void OnSendingFTPResponseHandle(byte[] data, int bytesToSend);
}
