// Stand-in for the product's other program that ProxyMonitor activates on ipc://WebMonChannel
// (hosted here by stubs/WebMonChannelHost) and for the Windows security package (SSPI) it calls:
// the NTLM client messages come from Mono.Security's NTLM classes, with default credentials that
// the host holds instead of the logged-on user's.
namespace RenneDor
{
    using System;
    using System.Net;
    using Mono.Security.Protocol.Ntlm;

    public class ChainedNegotiateAuthenticatorWrapper : MarshalByRefObject
    {
        /// <summary>The default credentials, set by the host.</summary>
        public static NetworkCredential DefaultCredentials = new NetworkCredential(Environment.UserName, "", Environment.MachineName);

        /// <summary>The NTLM negotiate (type 1) message.</summary>
        public byte[] PrepareInitialToken()
        {
            Type1Message type1 = new Type1Message();
            type1.Domain = DefaultCredentials.Domain;
            type1.Host = Environment.MachineName;
            return type1.GetBytes();
        }

        /// <summary>The NTLM authenticate (type 3) message answering the server's challenge (type 2).</summary>
        public byte[] PrepareTokenFromResponse(byte[] serverToken)
        {
            Type3Message type3 = new Type3Message(new Type2Message(serverToken));
            type3.Domain = DefaultCredentials.Domain;
            type3.Host = Environment.MachineName;
            type3.Username = DefaultCredentials.UserName;
            type3.Password = DefaultCredentials.Password;
            type3.Level = NtlmAuthLevel.NTLMv2_only;
            return type3.GetBytes();
        }
    }
}
