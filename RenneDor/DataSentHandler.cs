/*
 * Callback for a send: byte count, owner ID, error flag, optional state.
 */
namespace RenneDor
{

    public delegate void DataSentHandler(int bytesSent, string ownerID, bool isError, object state = null);
}
