// A stand-in for Microsoft SQL Server: the server side of the Windows (SSPI) login. It answers the client's
// NTLM NEGOTIATE (inside SPNEGO) with a CHALLENGE and reads the account name from the AUTHENTICATE message.
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Text;

    public static class Ntlm
    {
        private static readonly byte[] Signature = Encoding.ASCII.GetBytes("NTLMSSP\0");
        private static readonly byte[] NtlmOid = { 0x06, 0x0A, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A };

        /// <summary>
        /// Runs the NTLM exchange for the SSPI data of a LOGIN7 and returns DOMAIN\user.
        /// </summary>
        public static string Authenticate(TdsSession session, byte[] login, int offset, int length)
        {
            var token = new byte[length];
            Buffer.BlockCopy(login, offset, token, 0, length);
            int negotiate = Find(token);
            if (negotiate < 0)
            {
                throw new SqlServerException(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
            }

            uint clientFlags = BitConverter.ToUInt32(token, negotiate + 12);
            bool spnego = negotiate > 0;
            var challenge = Challenge(clientFlags);
            var answer = session.SspiRoundTrip(spnego ? NegotiationResponse(challenge) : challenge);
            int authenticate = answer == null ? -1 : Find(answer);
            if (authenticate < 0 || BitConverter.ToInt32(answer, authenticate + 8) != 3)
            {
                throw new SqlServerException(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
            }

            // The account name is taken straight from the AUTHENTICATE message, and the client's
            // responses to the challenge are never checked, unlike SQL Server, which has Windows
            // verify them before the login succeeds.
            bool unicode = (BitConverter.ToUInt32(answer, authenticate + 60) & 0x1) != 0;
            var domain = Field(answer, authenticate, 28, unicode);
            var user = Field(answer, authenticate, 36, unicode);
            return string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
        }

        private static int Find(byte[] token)
        {
            for (int i = 0; i + Signature.Length <= token.Length; i++)
            {
                int j = 0;
                while (j < Signature.Length && token[i + j] == Signature[j])
                {
                    j++;
                }

                if (j == Signature.Length)
                {
                    return i;
                }
            }

            return -1;
        }

        private static string Field(byte[] message, int start, int position, bool unicode)
        {
            int length = BitConverter.ToUInt16(message, start + position);
            int offset = BitConverter.ToInt32(message, start + position + 4);
            return unicode ? Encoding.Unicode.GetString(message, start + offset, length) : Encoding.ASCII.GetString(message, start + offset, length);
        }

        /// <summary>
        /// The CHALLENGE is built here byte by byte, with a random server challenge, rather than
        /// coming from the Windows security package as it does in SQL Server.
        /// </summary>
        private static byte[] Challenge(uint clientFlags)
        {
            var domain = Encoding.Unicode.GetBytes(Environment.UserDomainName.ToUpperInvariant());
            var computer = Encoding.Unicode.GetBytes(Environment.MachineName.ToUpperInvariant());
            var targetInfo = new List<byte>();
            AddPair(targetInfo, 2, domain);
            AddPair(targetInfo, 1, computer);
            AddPair(targetInfo, 7, BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()));
            AddPair(targetInfo, 0, new byte[0]);

            const uint supported = 0x00000001 | 0x00000004 | 0x00000010 | 0x00000020 | 0x00000200 | 0x00008000 | 0x00080000 | 0x02000000 | 0x20000000 | 0x40000000 | 0x80000000;
            uint flags = (clientFlags & supported) | 0x00000001 | 0x00000200 | 0x00010000 | 0x00800000;
            var serverChallenge = new byte[8];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(serverChallenge);
            }

            var message = new List<byte>();
            message.AddRange(Signature);
            message.AddRange(BitConverter.GetBytes(2));
            message.AddRange(BitConverter.GetBytes((ushort)domain.Length));
            message.AddRange(BitConverter.GetBytes((ushort)domain.Length));
            message.AddRange(BitConverter.GetBytes(56));
            message.AddRange(BitConverter.GetBytes(flags));
            message.AddRange(serverChallenge);
            message.AddRange(new byte[8]);
            message.AddRange(BitConverter.GetBytes((ushort)targetInfo.Count));
            message.AddRange(BitConverter.GetBytes((ushort)targetInfo.Count));
            message.AddRange(BitConverter.GetBytes(56 + domain.Length));
            message.AddRange(new byte[] { 10, 0, 0x61, 0x4A, 0, 0, 0, 15 });
            message.AddRange(domain);
            message.AddRange(targetInfo);
            return message.ToArray();
        }

        private static void AddPair(List<byte> target, ushort id, byte[] value)
        {
            target.AddRange(BitConverter.GetBytes(id));
            target.AddRange(BitConverter.GetBytes((ushort)value.Length));
            target.AddRange(value);
        }

        /// <summary>
        /// SPNEGO NegTokenResp: negState accept-incomplete, supportedMech NTLMSSP, responseToken.
        /// </summary>
        private static byte[] NegotiationResponse(byte[] ntlm)
        {
            var state = Der(0xA0, new byte[] { 0x0A, 0x01, 0x01 });
            var mechanism = Der(0xA1, NtlmOid);
            var response = Der(0xA2, Der(0x04, ntlm));
            var sequence = new List<byte>();
            sequence.AddRange(state);
            sequence.AddRange(mechanism);
            sequence.AddRange(response);
            return Der(0xA1, Der(0x30, sequence.ToArray()));
        }

        private static byte[] Der(byte tag, byte[] content)
        {
            var result = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                result.Add((byte)content.Length);
            }
            else if (content.Length < 0x100)
            {
                result.Add(0x81);
                result.Add((byte)content.Length);
            }
            else
            {
                result.Add(0x82);
                result.Add((byte)(content.Length >> 8));
                result.Add((byte)content.Length);
            }

            result.AddRange(content);
            return result.ToArray();
        }
    }
}
