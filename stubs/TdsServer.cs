// Stand-in for the MES SQL Server: a small TDS 7.4 server on 127.0.0.1 that System.Data.SqlClient
// connects to unchanged. It answers PRELOGIN (no encryption), LOGIN7 from any user, and RPC requests
// for the procedures of MesDatabase; nothing else of SQL Server is there.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ChemistryService.Stubs
{
    public sealed class TdsServer : IDisposable
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, TabularResult = 0x04;
        private const int PacketSize = 4096;

        private readonly TcpListener _listener;

        public MesDatabase Database { get; } = new MesDatabase();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public TdsServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptAsync();
        }

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    // SqlClient pools connections, so one connection carries many requests; the reset
                    // bit in a request's header needs nothing here, as no session state is kept.
                    while (await ReadMessageAsync(stream) is var (type, message) && message != null)
                    {
                        var reply = new TokenWriter();
                        switch (type)
                        {
                            case PreLogin: WritePreLoginReply(reply); break;
                            case Login7: WriteLoginReply(reply, message); break;
                            case Rpc: WriteRpcReply(reply, message); break;
                            // SQL batches (type 0x01), attention signals (0x06) and every other
                            // message type get this error. SQL Server would run the batch or
                            // acknowledge the cancel.
                            default: reply.Error($"The stand-in takes no TDS message of type 0x{type:X2}."); break;
                        }
                        await WriteMessageAsync(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>Reads packets up to the one marked end of message; null message at end of stream.</summary>
        private static async Task<(byte Type, byte[]? Message)> ReadMessageAsync(NetworkStream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                try
                {
                    await stream.ReadExactlyAsync(header);
                }
                catch (EndOfStreamException)
                {
                    return (0, null);
                }
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                await stream.ReadExactlyAsync(body);
                message.Write(body);
                if ((header[1] & 0x01) != 0)
                {
                    return (header[0], message.ToArray());
                }
            }
        }

        /// <summary>Sends a reply as packets of at most PacketSize bytes, the last marked end of message.</summary>
        private static async Task WriteMessageAsync(NetworkStream stream, byte[] message)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + length == message.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                packet[6] = packetId++;
                message.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
                await stream.WriteAsync(packet);
                offset += length;
            }
            while (offset < message.Length);
        }

        private static void WritePreLoginReply(TokenWriter reply)
        {
            // Options VERSION, ENCRYPTION (not supported, so no TLS), INSTOPT and MARS, each as token,
            // big-endian offset and length, then the terminator and their data.
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                reply.Byte(tokens[i]);
                reply.BigEndianUShort(offset);
                reply.BigEndianUShort(data[i].Length);
                offset += data[i].Length;
            }
            reply.Byte(0xFF);
            foreach (var option in data)
            {
                reply.Bytes(option);
            }
        }

        /// <summary>
        /// Any login name and password is accepted. The database named in LOGIN7 is taken without
        /// checking that it exists, whereas SQL Server authenticates the login and refuses an
        /// unknown database.
        /// </summary>
        private static void WriteLoginReply(TokenWriter reply, byte[] login)
        {
            // LOGIN7 keeps the packet size at offset 8 and the database name's offset and length at 68.
            string packetSize = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8)).ToString();
            int databaseOffset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68));
            int databaseLength = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
            string database = databaseLength == 0 ? "master" : Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);

            reply.EnvChange(1, database, "master");
            reply.EnvChange(4, packetSize, packetSize);
            // Collation SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its comparison flags, sort id 52.
            reply.Bytes(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });

            var ack = new TokenWriter();
            ack.Byte(0x01); // SQL_TSQL
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            ack.BVarChar("MES stand-in");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            reply.Byte(0xAD);
            reply.UShort(ack.Length);
            reply.Bytes(ack.ToArray());
            reply.Done(0xFD, 0x0000);
        }

        private void WriteRpcReply(TokenWriter reply, byte[] request)
        {
            var reader = new TokenReader(request);
            reader.Skip(reader.Int32At(0)); // ALL_HEADERS
            int nameLength = reader.UShort();
            if (nameLength == 0xFFFF)
            {
                // Procedures called by id are refused here. SqlClient calls sp_executesql this
                // way, so only calls by name, as with CommandType.StoredProcedure, get through.
                reply.Error($"The stand-in has no well-known procedure {reader.UShort()}.");
                return;
            }
            string procedure = reader.Unicode(nameLength);
            reader.UShort(); // option flags

            var parameters = new Dictionary<string, object?>();
            var outputs = new List<(int Ordinal, string Name)>();
            try
            {
                // Further RPCs of a batch start with 0xFF or 0x80; SqlClient sends one at a time.
                while (!reader.AtEnd && reader.Peek() is not (0xFF or 0x80))
                {
                    string name = reader.Unicode(reader.Byte());
                    byte status = reader.Byte();
                    object? value = reader.TypedValue();
                    if ((status & 0x01) != 0)
                    {
                        outputs.Add((parameters.Count, name));
                    }
                    // A parameter sent with the default flag takes the procedure's default, and
                    // the MES procedures declare none.
                    if ((status & 0x02) != 0)
                    {
                        throw new KeyNotFoundException($"Procedure or function '{procedure}' expects parameter '{name}', which was not supplied.");
                    }
                    parameters[name.TrimStart('@')] = value;
                }

                int? answer = Database.Call(procedure, parameters);
                // The return status is always 0 here, where SQL Server sends the procedure's
                // RETURN value.
                reply.Byte(0x79); // RETURNSTATUS
                reply.Int(0);
                foreach (var (ordinal, name) in outputs)
                {
                    reply.Byte(0xAC); // RETURNVALUE
                    reply.UShort(ordinal);
                    reply.BVarChar(name);
                    reply.Byte(0x01); // output parameter
                    reply.Int(0); // user type
                    reply.UShort(0x0001); // nullable
                    reply.Bytes(new byte[] { 0x26, 0x04 }); // INTN(4)
                    if (answer is int id)
                    {
                        reply.Byte(4);
                        reply.Int(id);
                    }
                    else
                    {
                        reply.Byte(0);
                    }
                }
                reply.Done(0xFE, 0x0000);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or NotSupportedException)
            {
                Console.WriteLine("MES {0} refused: {1}", procedure, ex.Message);
                reply.Error(ex.Message);
            }
        }

        private sealed class TokenWriter
        {
            private readonly MemoryStream _buffer = new();

            public int Length => (int)_buffer.Length;

            public byte[] ToArray() => _buffer.ToArray();

            public void Byte(byte value) => _buffer.WriteByte(value);

            public void Bytes(byte[] value) => _buffer.Write(value);

            public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));

            public void BigEndianUShort(int value) => Bytes(new[] { (byte)(value >> 8), (byte)value });

            public void Int(int value) => Bytes(BitConverter.GetBytes(value));

            public void BVarChar(string value)
            {
                Byte((byte)value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            /// <summary>ENVCHANGE of a text value: type, new value, old value.</summary>
            public void EnvChange(byte type, string newValue, string oldValue)
            {
                Byte(0xE3);
                UShort(3 + 2 * (newValue.Length + oldValue.Length));
                Byte(type);
                BVarChar(newValue);
                BVarChar(oldValue);
            }

            /// <summary>DONE or DONEPROC with no row count.</summary>
            public void Done(byte token, int status)
            {
                Byte(token);
                UShort(status);
                UShort(0);
                Bytes(new byte[8]);
            }

            /// <summary>ERROR 2812 (class 16), as a server answers a call it cannot run.</summary>
            public void Error(string message)
            {
                var error = new TokenWriter();
                error.Int(2812);
                error.Byte(62);
                error.Byte(16);
                error.UShort(message.Length);
                error.Bytes(Encoding.Unicode.GetBytes(message));
                error.BVarChar("MES stand-in");
                error.BVarChar(string.Empty);
                error.Int(1);
                Byte(0xAA);
                UShort(error.Length);
                Bytes(error.ToArray());
                Done(0xFE, 0x0002);
            }
        }

        private sealed class TokenReader
        {
            private readonly byte[] _data;
            private int _position;

            public TokenReader(byte[] data) => _data = data;

            public bool AtEnd => _position >= _data.Length;

            public byte Peek() => _data[_position];

            public int Int32At(int offset) => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(offset));

            public void Skip(int count) => _position += count;

            public byte Byte() => _data[_position++];

            public ReadOnlySpan<byte> Bytes(int count)
            {
                var span = _data.AsSpan(_position, count);
                _position += count;
                return span;
            }

            public int UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));

            public string Unicode(int characters) => Encoding.Unicode.GetString(Bytes(characters * 2));

            /// <summary>
            /// TYPE_INFO and value of a parameter, for the types SqlClient sends the service's values in:
            /// nvarchar (NULL for DBNull), int, datetime and real.
            /// </summary>
            public object? TypedValue()
            {
                // Only these types are read. Others that SQL Server takes, such as bit, bigint,
                // decimal and varbinary, end the call with NotSupportedException.
                byte type = Byte();
                switch (type)
                {
                    case 0x26: // INTN
                    case 0x6D: // FLTN
                    case 0x6F: // DATETIMN
                        Byte(); // max length
                        var value = Bytes(Byte());
                        return value.Length switch
                        {
                            0 => null,
                            4 when type == 0x26 => BinaryPrimitives.ReadInt32LittleEndian(value),
                            4 when type == 0x6D => BinaryPrimitives.ReadSingleLittleEndian(value),
                            8 when type == 0x6F => new DateTime(1900, 1, 1)
                                .AddDays(BinaryPrimitives.ReadInt32LittleEndian(value))
                                .AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(value[4..]) * 100000.0 / 3)),
                            _ => throw new NotSupportedException($"The stand-in takes no {value.Length}-byte value of type 0x{type:X2}.")
                        };
                    case 0xE7: // NVARCHAR
                        int maxLength = UShort();
                        Bytes(5); // collation
                        if (maxLength == 0xFFFF)
                        {
                            return PartiallyLengthPrefixed();
                        }
                        int length = UShort();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(Bytes(length));
                    default:
                        throw new NotSupportedException($"The stand-in takes no parameter of type 0x{type:X2}.");
                }
            }

            /// <summary>nvarchar(max): total length (all ones for NULL), then chunks up to a zero length.</summary>
            private string? PartiallyLengthPrefixed()
            {
                if (BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8)) == ulong.MaxValue)
                {
                    return null;
                }
                var text = new StringBuilder();
                for (int chunk = Int32At(_position); chunk != 0; chunk = Int32At(_position))
                {
                    Skip(4);
                    text.Append(Encoding.Unicode.GetString(Bytes(chunk)));
                }
                Skip(4);
                return text.ToString();
            }
        }
    }
}
