// Stand-in for SQL Server, for tests and tries: one client connection speaking TDS 7.4 (MS-TDS)
// without encryption: PRELOGIN, LOGIN7 with SQL authentication, SQL batches and attention.
using System;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServerStub
{
    internal sealed class TdsConnection
    {
        private const byte SqlBatchPacket = 0x01, ReplyPacket = 0x04, AttentionPacket = 0x06,
            Login7Packet = 0x10, PreLoginPacket = 0x12;
        private const ushort DoneFinal = 0x00, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const ushort SelectCommand = 0xC1;
        // SQL_Latin1_General_CP1_CI_AS: LCID 1033, case-insensitive, accent-sensitive, sort id 52.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TdsServer _server;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        // Packets are 4096 bytes until LOGIN7 asks for another size and the server grants it.
        private int _packetSize = 4096;

        public TdsConnection(TdsServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public int Spid { get; set; }
        public string Login { get; private set; }
        public string Host { get; private set; }
        public string Application { get; private set; }

        public void Close() => _client.Dispose();

        public async Task RunAsync()
        {
            try
            {
                while (true)
                {
                    (byte type, byte[] message) = await ReadMessageAsync();
                    // Message types are not checked against the login state: a SQL batch sent
                    // before LOGIN7 is run here, while SQL Server ends a connection that sends one
                    // before logging in.
                    if (type == PreLoginPacket)
                        await SendAsync(PreLoginResponse());
                    else if (type == Login7Packet)
                    {
                        if (!await LoginAsync(message))
                            return;
                    }
                    else if (type == SqlBatchPacket)
                        await SendAsync(Tokens(w => WriteResult(w, _server.Execute(this, BatchText(message)))));
                    else if (type == AttentionPacket)
                        await SendAsync(Tokens(w => WriteDone(w, DoneAttention, 0, 0)));
                    else
                        await SendAsync(Tokens(w => WriteDone(w, DoneFinal, 0, 0)));
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            finally
            {
                _server.EndSession(this);
                _client.Dispose();
            }
        }

        // A message is one or more packets; the last has the end-of-message bit (0x01) in its status.
        private async Task<(byte, byte[])> ReadMessageAsync()
        {
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                await _stream.ReadExactlyAsync(header);
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                await _stream.ReadExactlyAsync(data);
                message.Write(data);
                if ((header[1] & 0x01) != 0)
                    return (header[0], message.ToArray());
            }
        }

        private async Task SendAsync(byte[] reply)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(_packetSize - 8, reply.Length - offset);
                bool last = offset + length == reply.Length;
                var packet = new byte[length + 8];
                packet[0] = ReplyPacket;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[4] = (byte)(Spid >> 8);
                packet[5] = (byte)Spid;
                packet[6] = packetId++;
                Buffer.BlockCopy(reply, offset, packet, 8, length);
                await _stream.WriteAsync(packet);
                offset += length;
            } while (offset < reply.Length);
        }

        // VERSION 16.0.1000, ENCRYPTION not supported (so no TLS), no instance name, no MARS.
        private static byte[] PreLoginResponse() => new byte[]
        {
            0x00, 0, 21, 0, 6,
            0x01, 0, 27, 0, 1,
            0x02, 0, 28, 0, 1,
            0x04, 0, 29, 0, 1,
            0xFF,
            16, 0, 0x03, 0xE8, 0, 0,
            0x02,
            0x00,
            0x00,
        };

        private async Task<bool> LoginAsync(byte[] login)
        {
            string Field(int at) => Encoding.Unicode.GetString(
                login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);

            Host = Field(36);
            Login = Field(40);
            Application = Field(48);
            // The password travels with each byte's nibbles swapped and XORed with 0xA5.
            byte[] password = Encoding.Unicode.GetBytes(Field(44));
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)(b << 4 | b >> 4);
            }

            if (!_server.Authenticate(this, Encoding.Unicode.GetString(password)))
            {
                await SendAsync(Tokens(w =>
                {
                    WriteError(w, 18456, 1, 14, $"Login failed for user '{Login}'.");
                    WriteDone(w, DoneError, 0, 0);
                }));
                return false;
            }

            // The requested size is granted without a range check, unlike SQL Server, which keeps
            // packet sizes within its allowed range.
            int requestedPacketSize = BitConverter.ToInt32(login, 8);
            // Only the packet-size ENVCHANGE comes before LOGINACK here; after a login SQL Server
            // also reports the database, language and collation and sends informational messages.
            await SendAsync(Tokens(w =>
            {
                // ENVCHANGE 4: packet size, new then old value.
                WriteToken(w, 0xE3, body =>
                {
                    body.Write((byte)4);
                    WriteBVarChar(body, requestedPacketSize.ToString());
                    WriteBVarChar(body, _packetSize.ToString());
                });
                // LOGINACK: SQL interface, TDS 7.4 (sent high byte first), program name and version.
                WriteToken(w, 0xAD, body =>
                {
                    body.Write((byte)1);
                    body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    WriteBVarChar(body, "Microsoft SQL Server");
                    // The version is fixed here, where SQL Server reports its own build.
                    body.Write(new byte[] { 16, 0, 0x03, 0xE8 });
                });
                WriteDone(w, DoneFinal, 0, 0);
            }));
            _packetSize = requestedPacketSize;
            return true;
        }

        // A SQL batch starts with ALL_HEADERS, whose first DWORD is its own total length.
        private static string BatchText(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer))
                write(writer);
            return buffer.ToArray();
        }

        private static void WriteToken(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            byte[] bytes = Tokens(body);
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        private static void WriteBVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void WriteError(BinaryWriter w, int number, byte state, byte severity, string message)
            => WriteToken(w, 0xAA, body =>
            {
                body.Write(number);
                body.Write(state);
                body.Write(severity);
                body.Write((ushort)message.Length);
                body.Write(Encoding.Unicode.GetBytes(message));
                // The server name in the error is fixed here, where SQL Server puts its own
                // instance name.
                WriteBVarChar(body, "SqlPulse-StandIn");
                WriteBVarChar(body, string.Empty);
                body.Write(1);
            });

        private static void WriteDone(BinaryWriter w, ushort status, ushort command, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rowCount);
        }

        // COLMETADATA and a ROW per row: strings are nvarchar(MaxLength), or nvarchar(max) when the
        // column has no MaxLength; everything else is int. Then DONE with the row count.
        private static void WriteResult(BinaryWriter w, DataTable table)
        {
            if (table == null)
            {
                WriteDone(w, DoneFinal, 0, 0);
                return;
            }

            w.Write((byte)0x81);
            w.Write((ushort)table.Columns.Count);
            foreach (DataColumn column in table.Columns)
            {
                w.Write(0u);              // user type
                w.Write((ushort)0x0001);  // nullable
                if (column.DataType == typeof(string))
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)(column.MaxLength < 0 ? 0xFFFF : column.MaxLength * 2));
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)0x26);
                    w.Write((byte)4);
                }
                WriteBVarChar(w, column.ColumnName);
            }

            foreach (DataRow row in table.Rows)
            {
                w.Write((byte)0xD1);
                foreach (DataColumn column in table.Columns)
                {
                    object value = row[column];
                    if (column.DataType != typeof(string))
                    {
                        w.Write((byte)4);
                        w.Write((int)value);
                        continue;
                    }
                    byte[] text = Encoding.Unicode.GetBytes((string)value);
                    if (column.MaxLength >= 0)
                    {
                        w.Write((ushort)text.Length);
                        w.Write(text);
                        continue;
                    }
                    // PLP: total length, one chunk, then a zero-length chunk as terminator.
                    w.Write((ulong)text.Length);
                    w.Write(text.Length);
                    w.Write(text);
                    w.Write(0);
                }
            }
            WriteDone(w, DoneCount, SelectCommand, table.Rows.Count);
        }
    }
}
