/*
 * SQL Server stand-in (a test double, not SQL Server): listens on 127.0.0.1 and speaks as much of
 * TDS 7.4 (MS-TDS) as Microsoft.Data.SqlClient needs here. PRELOGIN answers with encryption on,
 * the TLS handshake runs inside PRELOGIN packets with stubs/localhost.crt, and everything after it
 * is TLS. Then LOGIN7 (SQL logins), SQL batches, RPC sp_executesql, bulk loads and attentions.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    private const byte Reply = 0x04;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    private readonly TcpListener _listener;
    private readonly X509Certificate2 _certificate;
    private readonly string _user, _password;

    public Catalog Catalog { get; } = new();
    public int Port { get; }

    private StandInServer(int port, string user, string password)
    {
        (_user, _password) = (user, password);
        _certificate = X509Certificate2.CreateFromPemFile(
            Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public static StandInServer Start(int port, string user, string password)
    {
        var server = new StandInServer(port, user, password);
        _ = server.AcceptAsync();
        return server;
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await ServeAsync(client.GetStream()); }
                    catch (Exception e) when (e is IOException or EndOfStreamException or AuthenticationException or SocketException) { }
                }
            });
        }
    }

    private async Task ServeAsync(NetworkStream network)
    {
        if (await ReadMessageAsync(network) is not { Type: 0x12 }) return;
        // PRELOGIN answer: VERSION 16.0, ENCRYPTION on, INSTOPT, MARS off.
        await WriteMessageAsync(network, Reply,
        [
            0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
            16, 0, 0x03, 0xE8, 0, 0, 0x01, 0x00, 0x00
        ]);

        var wrapper = new PreloginTlsStream(network);
        var tls = new SslStream(wrapper);
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = _certificate,
            // TDS 7.x carries TLS 1.2 at most: a TLS 1.3 session ticket would arrive after the switch.
            EnabledSslProtocols = SslProtocols.Tls12
        });
        wrapper.Handshaking = false;

        if (await ReadMessageAsync(tls) is not { Type: 0x10 } login) return;
        var loginDatabase = Login(login.Data, out var reply);
        await WriteMessageAsync(tls, Reply, reply.ToArray());
        if (loginDatabase is null) return;

        var session = new Session(loginDatabase);
        while (await ReadMessageAsync(tls) is { } message)
        {
            if ((message.Status & 0x18) != 0)
            {
                // RESETCONNECTION: a pooled connection starts again as just logged in.
                (session.Database, session.FmtOnly, session.PendingBulk) = (loginDatabase, false, null);
            }
            reply = new Writer();
            switch (message.Type)
            {
                case 0x01:
                    var headers = BitConverter.ToInt32(message.Data);
                    Run(reply, session, Encoding.Unicode.GetString(message.Data, headers, message.Data.Length - headers), new Dictionary<string, object?>(), false);
                    break;
                case 0x03:
                    Rpc(reply, session, message.Data);
                    break;
                case 0x07:
                    BulkLoad(reply, session, message.Data);
                    break;
                case 0x06:
                    reply.Done(0xFD, 0x20, 0);
                    break;
                default:
                    reply.Error(new SqlFault(4002, $"The stand-in does not take TDS messages of type {message.Type}."));
                    reply.Done(0xFD, 0x02, 0);
                    break;
            }
            await WriteMessageAsync(tls, Reply, reply.ToArray());
        }
    }

    /// <summary>Checks a LOGIN7 message; returns the session's database, or null when refused.</summary>
    private string? Login(byte[] data, out Writer reply)
    {
        string Field(int at, bool password = false)
        {
            var bytes = data.AsSpan(BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2).ToArray();
            // The password travels with each byte's halves swapped and XORed with 0xA5 (MS-TDS 2.2.6.4).
            if (password) for (var i = 0; i < bytes.Length; i++) bytes[i] = (byte)(((bytes[i] ^ 0xA5) >> 4) | (((bytes[i] ^ 0xA5) & 0x0F) << 4));
            return Encoding.Unicode.GetString(bytes);
        }

        reply = new Writer();
        var (user, database) = (Field(40), Field(68));
        database = database == "" ? "master" : database;
        if (!user.Equals(_user, StringComparison.OrdinalIgnoreCase) || Field(44, password: true) != _password)
        {
            reply.Error(new SqlFault(18456, $"Login failed for user '{user}'."), 14);
            reply.Done(0xFD, 0x02, 0);
            return null;
        }
        if (!Catalog.HasDatabase(database))
        {
            reply.Error(new SqlFault(4060, $"Cannot open database \"{database}\" requested by the login. The login failed."), 11);
            reply.Done(0xFD, 0x02, 0);
            return null;
        }

        reply.EnvChange(1, database, "master");
        reply.Token(0xE3, b => { b.W.Write((byte)7); b.W.Write((byte)5); b.W.Write(Collation); b.W.Write((byte)0); });
        reply.EnvChange(4, BitConverter.ToInt32(data, 8).ToString(), "4096");
        reply.Token(0xAD, b =>
        {
            b.W.Write((byte)1);
            b.W.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            b.BVarchar("Microsoft SQL Server");
            b.W.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        });
        reply.Done(0xFD, 0, 0);
        return database;
    }

    /// <summary>An RPC request: only sp_executesql, whose first parameter is the statement text.</summary>
    private void Rpc(Writer reply, Session session, byte[] data)
    {
        var reader = new BinaryReader(new MemoryStream(data));
        reader.BaseStream.Position = reader.ReadInt32();
        var nameLength = reader.ReadUInt16();
        var procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
        reader.ReadUInt16();
        var values = new List<(string Name, object? Value)>();
        try
        {
            while (reader.BaseStream.Position < data.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                // The parameter status byte is skipped, so an output parameter gets no RETURNVALUE
                // token back, unlike on SQL Server.
                reader.ReadByte();
                values.Add((name, ReadValue(reader, ReadTypeInfo(reader))));
            }
            // Any other procedure, named or given by a special id other than 10, is refused here
            // with error 2812, where SQL Server would run it.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlFault(2812, $"Could not find stored procedure '{procedure}'.");
        }
        catch (SqlFault fault)
        {
            reply.Error(fault);
            reply.Done(0xFE, 0x02, 0);
            return;
        }
        // values[1] declares the parameters; their values follow by name.
        Run(reply, session, (string)values[0].Value!, values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase), true);
    }

    private void Run(Writer reply, Session session, string sql, Dictionary<string, object?> parameters, bool rpc)
    {
        byte statementDone = rpc ? (byte)0xFF : (byte)0xFD;
        var oldDatabase = session.Database;
        // Each statement's DONE waits until the next statement shows that it is not the last one.
        long? pendingCount = null;
        var pending = false;
        void Flush(int more)
        {
            if (pending) reply.Done(statementDone, more | (pendingCount is null ? 0 : 0x10), pendingCount ?? 0);
            pending = false;
        }
        try
        {
            Catalog.Execute(session, sql, parameters, result =>
            {
                Flush(0x01);
                if (result.Database is not null) reply.EnvChange(1, result.Database, oldDatabase);
                if (result.Columns is not null)
                {
                    reply.W.Write((byte)0x81);
                    reply.W.Write((ushort)result.Columns.Count);
                    foreach (var column in result.Columns)
                    {
                        reply.W.Write(0);
                        reply.W.Write((ushort)((column.Nullable ? 0x01 : 0) | (column.Identity ? 0x10 : 0) | 0x08));
                        WriteTypeInfo(reply.W, column);
                        reply.BVarchar(column.Name);
                    }
                    foreach (var row in result.Rows!)
                    {
                        reply.W.Write((byte)0xD1);
                        for (var i = 0; i < row.Length; i++) WriteValue(reply.W, result.Columns[i], row[i]);
                    }
                }
                (pending, pendingCount) = (true, result.Count);
            });
            var any = pending;
            Flush(0);
            if (rpc || !any) reply.Done(rpc ? (byte)0xFE : (byte)0xFD, 0, 0);
        }
        catch (SqlFault fault)
        {
            Flush(0x01);
            reply.Error(fault);
            reply.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
        }
    }

    /// <summary>A bulk load: COLMETADATA, then ROW tokens up to DONE, for the preceding INSERT BULK.</summary>
    private void BulkLoad(Writer reply, Session session, byte[] data)
    {
        var reader = new BinaryReader(new MemoryStream(data));
        try
        {
            if (reader.ReadByte() != 0x81) throw new SqlFault(4804, "The bulk load does not start with its column metadata.");
            var columns = new List<Column>();
            for (int i = 0, count = reader.ReadUInt16(); i < count; i++)
            {
                reader.ReadBytes(6);
                var column = ReadTypeInfo(reader);
                column.Name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                columns.Add(column);
            }
            var rows = new List<object?[]>();
            while (reader.ReadByte() == 0xD1)
            {
                rows.Add(columns.Select(c => ReadValue(reader, c)).ToArray());
            }
            reply.Done(0xFD, 0x10, Catalog.BulkInsert(session, columns, rows));
        }
        catch (SqlFault fault)
        {
            reply.Error(fault);
            reply.Done(0xFD, 0x02, 0);
        }
    }

    private static void WriteTypeInfo(BinaryWriter w, Column c)
    {
        switch (c.Type)
        {
            // NOT NULL columns go as the fixed-length types INT4, INT8 and BIT, as SQL Server sends them.
            case "int" or "bigint" or "bit" when !c.Nullable: w.Write((byte)(c.Type == "int" ? 0x38 : c.Type == "bigint" ? 0x7F : 0x32)); break;
            case "int" or "bigint": w.Write((byte)0x26); w.Write((byte)(c.Type == "int" ? 4 : 8)); break;
            case "bit": w.Write((byte)0x68); w.Write((byte)1); break;
            case "decimal": w.Write((byte)0x6A); w.Write((byte)17); w.Write(c.Precision); w.Write(c.Scale); break;
            case "varbinary": w.Write((byte)0xA5); w.Write((ushort)c.Length); break;
            default:
                w.Write((byte)(c.Type == "varchar" ? 0xA7 : 0xE7));
                w.Write((ushort)(c.Length < 0 ? 0xFFFF : c.Type == "varchar" ? c.Length : c.Length * 2));
                w.Write(Collation);
                break;
        }
    }

    private static Column ReadTypeInfo(BinaryReader r)
    {
        var type = r.ReadByte();
        switch (type)
        {
            case 0x26: return new Column { Type = r.ReadByte() == 8 ? "bigint" : "int" };
            // Fixed-length types (INT1, BIT, INT2, INT4, INT8): SqlBulkCopy sends them for NOT NULL columns.
            case 0x30 or 0x34 or 0x38: return new Column { Type = "int", Length = type == 0x30 ? 1 : type == 0x34 ? 2 : 4 };
            case 0x32: return new Column { Type = "bit", Length = 1 };
            case 0x7F: return new Column { Type = "bigint", Length = 8 };
            case 0x68: r.ReadByte(); return new Column { Type = "bit" };
            case 0x6A or 0x6C: r.ReadByte(); return new Column { Type = "decimal", Precision = r.ReadByte(), Scale = r.ReadByte() };
            case 0xE7 or 0xA7:
                var max = r.ReadUInt16();
                r.ReadBytes(5);
                return new Column { Type = type == 0xE7 ? "nvarchar" : "varchar", Length = max == 0xFFFF ? -1 : type == 0xE7 ? max / 2 : max };
            // Only int, bit, bigint, decimal, nvarchar and varchar are read here. Any other type,
            // such as datetime, or varbinary even though WriteTypeInfo can send it, ends the
            // request with error 8009, where SQL Server would take the value.
            default: throw new SqlFault(8009, $"The stand-in does not take values of TDS type 0x{type:X2}.");
        }
    }

    private static void WriteValue(BinaryWriter w, Column c, object? value)
    {
        switch (c.Type)
        {
            case "int" or "bigint" or "bit":
                var size = c.Type switch { "int" => 4, "bigint" => 8, _ => 1 };
                if (c.Nullable || value is null) w.Write((byte)(value is null ? 0 : size));
                if (value is null) break;
                if (size == 4) w.Write(Convert.ToInt32(value)); else if (size == 8) w.Write(Convert.ToInt64(value)); else w.Write((bool)value);
                break;
            case "decimal":
                if (value is not decimal d) { w.Write((byte)0); break; }
                var magnitude = new byte[16];
                new BigInteger(Math.Round(Math.Abs(d) * Pow10(c.Scale))).TryWriteBytes(magnitude, out _, isUnsigned: true);
                w.Write((byte)17);
                w.Write((byte)(d < 0 ? 0 : 1));
                w.Write(magnitude);
                break;
            default:
                // varchar text is encoded and decoded as Latin-1, not as the collation's code page
                // 1252 as in SQL Server. Characters that exist only in code page 1252, such as the
                // euro sign, therefore do not round-trip as they would on SQL Server.
                var bytes = value as byte[] ?? (value is string s ? (c.Type == "varchar" ? Encoding.Latin1 : Encoding.Unicode).GetBytes(s) : null);
                if (c.Length >= 0)
                {
                    w.Write((ushort)(bytes?.Length ?? 0xFFFF));
                    if (bytes is not null) w.Write(bytes);
                }
                else if (bytes is null) w.Write(ulong.MaxValue);
                else
                {
                    // MAX types go as PLP: the total length, one chunk, and a zero terminator.
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                    w.Write(0);
                }
                break;
        }
    }

    private static object? ReadValue(BinaryReader r, Column c)
    {
        switch (c.Type)
        {
            case "int" or "bigint" or "bit":
                return (c.Length > 0 ? c.Length : r.ReadByte()) switch
                {
                    0 => null,
                    1 => c.Type == "bit" ? r.ReadByte() != 0 : (int)r.ReadByte(),
                    2 => (int)r.ReadInt16(),
                    4 => r.ReadInt32(),
                    _ => r.ReadInt64()
                };
            case "decimal":
                var length = r.ReadByte();
                if (length == 0) return null;
                var positive = r.ReadByte() == 1;
                var d = (decimal)new BigInteger(r.ReadBytes(length - 1), isUnsigned: true) / Pow10(c.Scale);
                return positive ? d : -d;
            default:
                byte[] bytes;
                if (c.Length >= 0)
                {
                    var size = r.ReadUInt16();
                    if (size == 0xFFFF) return null;
                    bytes = r.ReadBytes(size);
                }
                else
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    var chunks = new MemoryStream();
                    for (var chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32()) chunks.Write(r.ReadBytes(chunk));
                    bytes = chunks.ToArray();
                }
                return (c.Type == "varchar" ? Encoding.Latin1 : Encoding.Unicode).GetString(bytes);
        }
    }

    private static decimal Pow10(int exponent) => exponent == 0 ? 1 : 10 * Pow10(exponent - 1);

    private sealed record Message(byte Type, byte Status, byte[] Data);

    /// <summary>Reads packets up to the end of one message; null at the end of the stream.</summary>
    private static async Task<Message?> ReadMessageAsync(Stream stream)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try { await stream.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { return null; }
            var payload = new byte[(header[2] << 8 | header[3]) - 8];
            await stream.ReadExactlyAsync(payload);
            data.Write(payload);
            if ((header[1] & 0x01) != 0) return new Message(header[0], header[1], data.ToArray());
        }
    }

    private static async Task WriteMessageAsync(Stream stream, byte type, byte[] data)
    {
        const int payloadSize = 4088;
        var packet = 1;
        for (var offset = 0; offset == 0 || offset < data.Length; offset += payloadSize)
        {
            var length = Math.Min(payloadSize, data.Length - offset);
            var last = offset + length >= data.Length;
            await stream.WriteAsync(new byte[] { type, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet++, 0 });
            await stream.WriteAsync(data.AsMemory(offset, length));
        }
        await stream.FlushAsync();
    }

    /// <summary>Builds the tokens of one reply.</summary>
    private sealed class Writer
    {
        private readonly MemoryStream _buffer = new();
        public BinaryWriter W { get; }

        public Writer() => W = new BinaryWriter(_buffer);

        public byte[] ToArray() => _buffer.ToArray();

        public void BVarchar(string text)
        {
            W.Write((byte)text.Length);
            W.Write(Encoding.Unicode.GetBytes(text));
        }

        public void Done(byte token, int status, long count)
        {
            W.Write(token);
            W.Write((ushort)status);
            W.Write((ushort)0xC1);
            W.Write(count);
        }

        /// <summary>A token whose body is preceded by its length.</summary>
        public void Token(byte token, Action<Writer> body)
        {
            var inner = new Writer();
            body(inner);
            W.Write(token);
            W.Write((ushort)inner._buffer.Length);
            W.Write(inner.ToArray());
        }

        public void EnvChange(byte type, string value, string oldValue) =>
            Token(0xE3, b => { b.W.Write(type); b.BVarchar(value); b.BVarchar(oldValue); });

        public void Error(SqlFault fault, byte severity = 16) => Token(0xAA, b =>
        {
            b.W.Write(fault.Number);
            b.W.Write((byte)1);
            b.W.Write(severity);
            b.W.Write((ushort)fault.Message.Length);
            b.W.Write(Encoding.Unicode.GetBytes(fault.Message));
            b.BVarchar("standin");
            b.BVarchar("");
            // The line number is always 1 here, where SQL Server reports the line of the batch
            // that raised the error.
            b.W.Write(1);
        });
    }

    /// <summary>
    /// Carries the TLS handshake inside PRELOGIN packets, as TDS 7.x does; after the handshake
    /// (Handshaking false) the TLS records pass straight through.
    /// </summary>
    private sealed class PreloginTlsStream(Stream inner) : Stream
    {
        private int _left;
        public bool Handshaking = true;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!Handshaking) return await inner.ReadAsync(buffer, cancellationToken);
            if (_left == 0)
            {
                var header = new byte[8];
                await inner.ReadExactlyAsync(header, cancellationToken);
                _left = (header[2] << 8 | header[3]) - 8;
            }
            var read = await inner.ReadAsync(buffer[..Math.Min(buffer.Length, _left)], cancellationToken);
            _left -= read;
            return read;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (Handshaking) await WriteMessageAsync(inner, 0x12, buffer.ToArray());
            else await inner.WriteAsync(buffer, cancellationToken);
        }

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
