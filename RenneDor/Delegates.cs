/*
 * Declares the authentication kinds and the callback signatures that pass outgoing byte buffers,
 * each with an explicit byte count, to whoever sends them.
 */
using System;
using System.Net.Sockets;

using System.Security;


namespace RenneDor
{

    /// <summary>
    /// Type of authentication
    /// </summary>
    public enum AuthenticationType
    {
        /// <summary>
        /// Undeclared values number from zero in order, so basic is 0 and Transparent is 4.
        /// </summary>
        basic, spnego, none, unknown, Transparent,
        /// <summary>
        /// Each alias shares its target's value, so NEGOTIATE equals spnego, and a switch cannot
        /// list both names as separate cases.
        /// </summary>
        None = none, NoAuthentication = none, BasicAuthentication = basic, IntegratedWindows = spnego, NEGOTIATE = spnego
    }

    /// <summary>
    /// Delegate that is called with the encrypted data the SslStream writes,
    /// so that it can be sent on to the client
    /// </summary>
    /// <param name="data">The encrypted data</param>
    /// <param name="length">The number of bytes to be sent</param>
    /// <param name="signalWhenDataSent">Whether to signal once the data has been sent</param>
    /// <param name="ex">Receives the exception if sending failed</param>
    /// <returns>Returns whether the data was handled successfully</returns>
    public delegate bool EncryptedDataHandler(byte[] data, int length, bool signalWhenDataSent, ref Exception ex);

    /// <summary>
    /// Only the first bytesToSend bytes of data are meant to be sent, and abortSession travels with
    /// them.
    /// </summary>
    public delegate void OnAuthenticationMessageToBeSentToClient(byte[] data, int bytesToSend, bool abortSession);

    /// <summary>
    /// Like the authentication callback, it carries a byte count separate from the array length.
    /// </summary>
    public delegate void OnChainedProxyMessageAvailable(byte[] data, int bytesToSend, EndPointType sendMessageToWhom, bool closeDialog);
}
