// Stand-in for the Windows security package (SSPI AcceptSecurityContext and QuerySecurityContextToken with
// the NTLM package), which these machines lack. NtlmServerContext runs the server side of the NTLM exchange
// that clients such as curl speak: a type 1 (negotiate) message in, a type 2 (challenge) out, a type 3
// (authenticate) in. The type 3 is accepted when the user it names is in the users file (see WindowsLogon)
// and its NTLMv2 response matches that user's password; anything else is SEC_E_LOGON_DENIED.
// NtlmMessages holds all the NTLM message building and reading (MS-NLMP), for a client side as well.
namespace Stubs
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Org.BouncyCastle.Crypto.Digests;

    public static class NtlmMessages
    {
        public const uint NegotiateUnicode = 0x00000001;
        public const uint NegotiateOem = 0x00000002;
        public const uint RequestTarget = 0x00000004;
        public const uint NegotiateNtlm = 0x00000200;
        public const uint NegotiateAlwaysSign = 0x00008000;
        public const uint TargetTypeDomain = 0x00010000;
        public const uint ExtendedSessionSecurity = 0x00080000;
        public const uint NegotiateTargetInfo = 0x00800000;

        private static readonly byte[] Signature = Encoding.ASCII.GetBytes("NTLMSSP\0");

        /// <summary>The message type (1, 2 or 3), 0 when the bytes are no NTLM message.</summary>
        public static int MessageType(byte[] message)
        {
            if (message == null || message.Length < 12 || !message.Take(8).SequenceEqual(Signature))
                return 0;
            return BitConverter.ToInt32(message, 8);
        }

        /// <summary>The negotiate flags of a type 1 message.</summary>
        public static uint ReadNegotiateFlags(byte[] negotiate)
        {
            return negotiate.Length >= 16 ? BitConverter.ToUInt32(negotiate, 12) : NegotiateOem;
        }

        /// <summary>
        /// A type 2 message: the server challenge, the target (domain) name and a target info list naming it.
        /// Extended session security, when the client asks for it, makes curl answer with NTLMv2.
        /// </summary>
        public static byte[] BuildChallenge(uint clientFlags, byte[] serverChallenge, string targetName)
        {
            bool unicode = (clientFlags & NegotiateUnicode) != 0;
            uint flags = (unicode ? NegotiateUnicode : NegotiateOem) | RequestTarget | NegotiateNtlm |
                NegotiateAlwaysSign | TargetTypeDomain | NegotiateTargetInfo | (clientFlags & ExtendedSessionSecurity);
            byte[] target = GetBytes(targetName, unicode);
            byte[] name = Encoding.Unicode.GetBytes(targetName);

            var info = new MemoryStream();
            foreach (int avId in new[] { 2, 1 })   // MsvAvNbDomainName, MsvAvNbComputerName
            {
                info.Write(BitConverter.GetBytes((ushort)avId), 0, 2);
                info.Write(BitConverter.GetBytes((ushort)name.Length), 0, 2);
                info.Write(name, 0, name.Length);
            }
            info.Write(new byte[4], 0, 4);          // MsvAvEOL

            var message = new MemoryStream();
            var writer = new BinaryWriter(message);
            writer.Write(Signature);
            writer.Write(2);
            WriteBuffer(writer, target.Length, 48);
            writer.Write(flags);
            writer.Write(serverChallenge);
            writer.Write(new byte[8]);
            WriteBuffer(writer, (int)info.Length, 48 + target.Length);
            writer.Write(target);
            writer.Write(info.ToArray());
            return message.ToArray();
        }

        public class Authenticate
        {
            public byte[] LmResponse;
            public byte[] NtResponse;
            public string Domain;
            public string User;
            public string Workstation;
        }

        /// <summary>Reads a type 3 message.</summary>
        public static Authenticate ReadAuthenticate(byte[] message)
        {
            bool unicode = message.Length >= 64 && (BitConverter.ToUInt32(message, 60) & NegotiateUnicode) != 0;
            return new Authenticate
            {
                LmResponse = ReadBuffer(message, 12),
                NtResponse = ReadBuffer(message, 20),
                Domain = GetString(ReadBuffer(message, 28), unicode),
                User = GetString(ReadBuffer(message, 36), unicode),
                Workstation = GetString(ReadBuffer(message, 44), unicode),
            };
        }

        /// <summary>The NT hash: MD4 of the password in UTF-16LE.</summary>
        public static byte[] NtHash(string password)
        {
            byte[] data = Encoding.Unicode.GetBytes(password);
            var md4 = new MD4Digest();
            md4.BlockUpdate(data, 0, data.Length);
            byte[] hash = new byte[16];
            md4.DoFinal(hash, 0);
            return hash;
        }

        /// <summary>NTOWFv2: HMAC-MD5 keyed with the NT hash over the upper-cased user and the domain.</summary>
        public static byte[] NtlmV2Hash(string password, string user, string domain)
        {
            using (var hmac = new HMACMD5(NtHash(password)))
                return hmac.ComputeHash(Encoding.Unicode.GetBytes(user.ToUpperInvariant() + domain));
        }

        /// <summary>NTProofStr: HMAC-MD5 keyed with NTOWFv2 over the server challenge and the client's blob.</summary>
        public static byte[] NtProof(byte[] ntlmV2Hash, byte[] serverChallenge, byte[] blob)
        {
            using (var hmac = new HMACMD5(ntlmV2Hash))
                return hmac.ComputeHash(serverChallenge.Concat(blob).ToArray());
        }

        private static void WriteBuffer(BinaryWriter writer, int length, int offset)
        {
            writer.Write((ushort)length);
            writer.Write((ushort)length);
            writer.Write(offset);
        }

        private static byte[] ReadBuffer(byte[] message, int at)
        {
            if (message.Length < at + 8)
                return new byte[0];
            int length = BitConverter.ToUInt16(message, at);
            int offset = BitConverter.ToInt32(message, at + 4);
            if (offset < 0 || offset + length > message.Length)
                return new byte[0];
            return message.Skip(offset).Take(length).ToArray();
        }

        private static byte[] GetBytes(string text, bool unicode)
        {
            return unicode ? Encoding.Unicode.GetBytes(text) : Encoding.ASCII.GetBytes(text);
        }

        private static string GetString(byte[] data, bool unicode)
        {
            return unicode ? Encoding.Unicode.GetString(data) : Encoding.ASCII.GetString(data);
        }
    }

    /// <summary>The server side of one NTLM exchange, as an SSPI security context is for one client connection.</summary>
    public class NtlmServerContext
    {
        public const int SEC_E_OK = 0;
        public const int SEC_I_CONTINUE_NEEDED = 0x00090312;
        public const int SEC_E_INVALID_TOKEN = unchecked((int)0x80090308);
        public const int SEC_E_LOGON_DENIED = unchecked((int)0x8009030C);
        public const string TargetName = "WORKGROUP";

        private byte[] serverChallenge;

        /// <summary>AcceptSecurityContext: a type 1 gives a type 2 to send back; a type 3 gives the user, domain and a token.</summary>
        public int AcceptSecurityContext(byte[] input, out byte[] output, out string user, out string domain, out IntPtr token)
        {
            output = null;
            user = null;
            domain = null;
            token = IntPtr.Zero;

            switch (NtlmMessages.MessageType(input))
            {
                case 1:
                    serverChallenge = new byte[8];
                    using (var random = RandomNumberGenerator.Create())
                        random.GetBytes(serverChallenge);
                    output = NtlmMessages.BuildChallenge(NtlmMessages.ReadNegotiateFlags(input), serverChallenge, TargetName);
                    return SEC_I_CONTINUE_NEEDED;

                case 3:
                    if (serverChallenge == null)
                        return SEC_E_INVALID_TOKEN;
                    NtlmMessages.Authenticate message = NtlmMessages.ReadAuthenticate(input);
                    string password = WindowsLogon.FindPassword(message.User, message.Domain);
                    // only an NTLMv2 response (16-byte proof, then the client's blob) is verified
                    if (password == null || message.NtResponse.Length <= 24)
                        return SEC_E_LOGON_DENIED;
                    byte[] blob = message.NtResponse.Skip(16).ToArray();
                    byte[] proof = NtlmMessages.NtProof(NtlmMessages.NtlmV2Hash(password, message.User, message.Domain), serverChallenge, blob);
                    if (!proof.SequenceEqual(message.NtResponse.Take(16)))
                        return SEC_E_LOGON_DENIED;
                    user = message.User;
                    domain = message.Domain;
                    token = WindowsLogon.OpenToken(domain + "\\" + user);
                    return SEC_E_OK;

                default:
                    return SEC_E_INVALID_TOKEN;
            }
        }
    }
}
