/*
 * Callback given a byte buffer and how many bytes to send.
 */
namespace RenneDor
{

    public delegate void OnSendingDataToClient(byte[] dataToSend, int bytesToSend);
}
