// A stand-in for Microsoft SQL Server: one client connection speaking TDS 7.4 (PRELOGIN, LOGIN7 with a
// Windows (SSPI) or SQL login, SQL batches, RPC calls) and handing the statements to the Engine.
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Reads TDS messages from one client and answers them.
    /// </summary>
    public class TdsSession
    {
        private const byte PacketSqlBatch = 0x01;
        private const byte PacketRpc = 0x03;
        private const byte PacketReply = 0x04;
        private const byte PacketAttention = 0x06;
        private const byte PacketLogin7 = 0x10;
        private const byte PacketSspi = 0x11;
        private const byte PacketPrelogin = 0x12;

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly Storage storage;
        private readonly Session session;
        private int packetSize = 4096;

        public TdsSession(TcpClient client, Storage storage)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.storage = storage;
            this.session = new Session { Database = "master" };
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    var message = ReadMessage(out type);
                    if (message == null)
                    {
                        break;
                    }

                    switch (type)
                    {
                        case PacketPrelogin:
                            SendMessage(PreloginReply());
                            break;
                        case PacketLogin7:
                            Login(message);
                            break;
                        // An SSPI message that arrives outside a login gets no reply in this stub.
                        case PacketSspi:
                            break;
                        case PacketSqlBatch:
                            Batch(message);
                            break;
                        case PacketRpc:
                            Rpc(message);
                            break;
                        case PacketAttention:
                            var attention = new TdsWriter();
                            attention.Done(0xFD, 0x0020, 0, 0);
                            SendMessage(attention.ToArray());
                            break;
                        default:
                            var unknown = new TdsWriter();
                            unknown.Error(new SqlServerException(102, string.Format("Unsupported TDS message type {0}.", type)));
                            unknown.Done(0xFD, 0x0002, 0, 0);
                            SendMessage(unknown.ToArray());
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                client.Close();
            }
        }

        #region Messages
        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var body = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header, 8))
                {
                    return null;
                }

                type = header[0];
                int length = (header[2] << 8) | header[3];
                var payload = new byte[length - 8];
                if (!ReadExactly(payload, payload.Length))
                {
                    return null;
                }

                body.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return body.ToArray();
                }
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }

                read += n;
            }

            return true;
        }

        private void SendMessage(byte[] data)
        {
            int chunk = packetSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                var packet = new byte[length + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
            stream.Flush();
        }
        #endregion

        #region Login
        /// <summary>
        /// The reply always reports encryption as not supported, so no TLS handshake follows,
        /// whereas SQL Server offers at least login encryption.
        /// </summary>
        private static byte[] PreloginReply()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS, terminator
            var data = new List<byte[]>
            {
                new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[] { 0, 0, 0, 0 },
                new byte[] { 0x00 },
            };
            var result = new List<byte>();
            int offset = data.Count * 5 + 1;
            for (int i = 0; i < data.Count; i++)
            {
                result.Add((byte)i);
                result.Add((byte)(offset >> 8));
                result.Add((byte)offset);
                result.Add((byte)(data[i].Length >> 8));
                result.Add((byte)data[i].Length);
                offset += data[i].Length;
            }

            result.Add(0xFF);
            foreach (var item in data)
            {
                result.AddRange(item);
            }

            return result.ToArray();
        }

        private static string LoginString(byte[] message, int position)
        {
            int offset = BitConverter.ToUInt16(message, position);
            int length = BitConverter.ToUInt16(message, position + 2);
            return Encoding.Unicode.GetString(message, offset, length * 2);
        }

        private void Login(byte[] message)
        {
            int requestedPacketSize = BitConverter.ToInt32(message, 8);
            var userName = LoginString(message, 40);
            var database = LoginString(message, 68);
            int sspiLength = BitConverter.ToUInt16(message, 80);

            // A Windows login sends an SPNEGO token instead of a user name; the stand-in accepts it and
            // reads the account from the NTLM exchange when the client completes one.
            var writer = new TdsWriter();
            try
            {
                // Any SQL login name is accepted because the password in the LOGIN7 message is
                // never read, whereas SQL Server rejects a wrong password with error 18456.
                session.LoginName = sspiLength > 0 ? Ntlm.Authenticate(this, message, BitConverter.ToUInt16(message, 78), sspiLength) : userName;
            }
            catch (SqlServerException ex)
            {
                writer.Error(ex);
                writer.Done(0xFD, 0x0002, 0, 0);
                SendMessage(writer.ToArray());
                return;
            }

            if (!string.IsNullOrEmpty(database))
            {
                if (storage.DatabaseFile(database) == null)
                {
                    writer.Error(new SqlServerException(4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database), 11));
                    writer.Error(new SqlServerException(18456, string.Format("Login failed for user '{0}'.", session.LoginName), 14));
                    writer.Done(0xFD, 0x0002, 0, 0);
                    SendMessage(writer.ToArray());
                    return;
                }

                session.Database = storage.DatabaseName(database);
            }

            packetSize = requestedPacketSize >= 512 && requestedPacketSize <= 32767 ? requestedPacketSize : 4096;
            writer.EnvironmentChange(1, session.Database, "master");
            writer.EnvironmentChangeCollation(Collation);
            // The LOGINACK always names TDS 7.4, whatever version the client asked for, whereas
            // SQL Server answers with the version both sides agree on.
            writer.LoginAck();
            writer.EnvironmentChange(4, packetSize.ToString(), "4096");
            writer.Done(0xFD, 0, 0, 0);
            SendMessage(writer.ToArray());
        }

        /// <summary>
        /// Sends an SSPI token and waits for the client's SSPI answer.
        /// </summary>
        internal byte[] SspiRoundTrip(byte[] token)
        {
            var writer = new TdsWriter();
            writer.Sspi(token);
            SendMessage(writer.ToArray());
            byte type;
            var answer = ReadMessage(out type);
            return type == PacketSspi ? answer : null;
        }
        #endregion

        #region Requests
        private static int SkipAllHeaders(byte[] message)
        {
            // TDS 7.2 and later start batches and RPC calls with ALL_HEADERS.
            return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
        }

        private void Batch(byte[] message)
        {
            int start = SkipAllHeaders(message);
            var text = Encoding.Unicode.GetString(message, start, message.Length - start);
            var writer = new TdsWriter();
            var engine = new Engine(storage, session);
            var outcomes = new List<Outcome>();
            SqlServerException error = null;
            try
            {
                engine.ExecuteBatch(text, new Dictionary<string, object>(), outcomes);
            }
            catch (SqlServerException ex)
            {
                error = ex;
            }

            WriteOutcomes(writer, outcomes, 0xFD, error == null);
            if (error != null)
            {
                writer.Error(error);
                writer.Done(0xFD, 0x0002, 0, 0);
            }

            SendMessage(writer.ToArray());
        }

        private void Rpc(byte[] message)
        {
            var reader = new TdsReader(message, SkipAllHeaders(message));
            var writer = new TdsWriter();
            var engine = new Engine(storage, session);
            var outcomes = new List<Outcome>();
            SqlServerException error = null;
            try
            {
                string procedureName;
                int nameLength = reader.UInt16();
                if (nameLength == 0xFFFF)
                {
                    int procedureId = reader.UInt16();
                    // Only procedure id 10 is mapped to a name. Other well-known ids, such as 11
                    // to 13 for sp_prepare, sp_execute and sp_prepexec, are ones SQL Server runs,
                    // but here they become a "#" name that is handed to the engine.
                    procedureName = procedureId == 10 ? "sp_executesql" : "#" + procedureId;
                }
                else
                {
                    procedureName = reader.Unicode(nameLength);
                }

                reader.UInt16();
                var parameters = new List<KeyValuePair<string, object>>();
                while (!reader.AtEnd)
                {
                    var name = reader.Unicode(reader.Byte());
                    // The status flags are skipped, so output parameters are never sent back in
                    // RETURNVALUE tokens as SQL Server does.
                    reader.Byte();
                    parameters.Add(new KeyValuePair<string, object>(name, reader.Value()));
                }

                if (procedureName == "sp_executesql")
                {
                    var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Values start at index 2 and the declaration string at index 1 is ignored, so
                    // values keep their wire types instead of being converted to the declared
                    // parameter types as SQL Server does.
                    for (int i = 2; i < parameters.Count; i++)
                    {
                        values[parameters[i].Key] = parameters[i].Value;
                    }

                    engine.ExecuteBatch((string)parameters[0].Value, values, outcomes);
                }
                else
                {
                    engine.ExecuteProcedure(procedureName, parameters, outcomes);
                }
            }
            catch (SqlServerException ex)
            {
                error = ex;
            }

            WriteOutcomes(writer, outcomes, 0xFF, false);
            if (error != null)
            {
                writer.Error(error);
            }

            writer.ReturnStatus(error == null ? 0 : -6);
            writer.Done(0xFE, (ushort)(error == null ? 0 : 0x0002), 0, 0);
            SendMessage(writer.ToArray());
        }

        private static void WriteOutcomes(TdsWriter writer, List<Outcome> outcomes, byte doneToken, bool lastEndsMessage)
        {
            if (outcomes.Count == 0 && lastEndsMessage)
            {
                writer.Done(doneToken, 0, 0, 0);
            }

            for (int i = 0; i < outcomes.Count; i++)
            {
                var outcome = outcomes[i];
                ushort status = (ushort)(lastEndsMessage && i == outcomes.Count - 1 ? 0 : 0x0001);
                if (outcome.Result != null)
                {
                    writer.Result(outcome.Result);
                    writer.Done(doneToken, (ushort)(status | 0x0010), 0xC1, outcome.Result.Rows.Count);
                }
                else
                {
                    writer.Done(doneToken, (ushort)(status | (outcome.RowCount >= 0 ? 0x0010 : 0)), 0, Math.Max(0, outcome.RowCount));
                }
            }
        }
        #endregion
    }
}
