// Stand-in for SQL Server, not a real one: accepts TDS 7.4 connections on 127.0.0.1 and hands the
// SQL they carry to SqlRunner, which runs it on SQLite.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Listens on 127.0.0.1 and serves each client on its own thread: PRELOGIN without encryption,
/// one LOGIN7 checked against the one login it accepts, then SQL batches and sp_executesql calls,
/// in SMP (MARS) sessions when the client asked for MARS. Port 0 picks a free port.
/// </summary>
public sealed class TdsServer : IDisposable
{
    private readonly string _databasesDirPath;
    private readonly string _login;
    private readonly string _password;
    private readonly TcpListener _listener;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public TdsServer(string databasesDirPath, int port, string login, string password)
    {
        _databasesDirPath = databasesDirPath;
        _login = login;
        _password = password;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(AcceptClients) { IsBackground = true }.Start();
    }

    public void Dispose() => _listener.Stop();

    private void AcceptClients()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = _listener.AcceptTcpClient();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var runner = new SqlRunner(_databasesDirPath))
        {
            try
            {
                new TdsConnection(client.GetStream(), runner).Run(_login, _password);
            }
            catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException)
            {
                // The client has gone.
            }
        }
    }
}

/// <summary>
/// One client connection: TDS packets, and the SMP frames that carry them once MARS is on.
/// </summary>
internal sealed class TdsConnection
{
    private const byte SqlBatch = 0x01;
    private const byte Rpc = 0x03;
    private const byte TabularResult = 0x04;
    private const byte Attention = 0x06;

    private const byte SmpSyn = 0x01;
    private const byte SmpAck = 0x02;
    private const byte SmpFin = 0x04;
    private const byte SmpData = 0x08;

    private readonly Stream _stream;
    private readonly SqlRunner _runner;
    private readonly Dictionary<ushort, Session> _sessions = new();
    private int _packetSize = 4096;

    /// <summary>
    /// An SMP session: the last sequence number received and sent, and the request being read.
    /// </summary>
    private sealed class Session
    {
        public uint ReceivedSequence;
        public uint SentSequence;
        public readonly MemoryStream Request = new();
    }

    public TdsConnection(Stream stream, SqlRunner runner)
    {
        _stream = stream;
        _runner = runner;
    }

    public void Run(string login, string password)
    {
        var (_, prelogin) = ReadMessage();
        var mars = ReadMarsOption(prelogin);
        Send(PreloginReply(mars), null);

        var (_, login7) = ReadMessage();
        if (!Login(login7, login, password))
        {
            return;
        }

        while (true)
        {
            if (mars)
            {
                ReadSmpFrame();
            }
            else
            {
                var (type, payload) = ReadMessage();
                Send(Handle(type, payload), null);
            }
        }
    }

    #region Login
    private static bool ReadMarsOption(byte[] prelogin)
    {
        for (var i = 0; prelogin[i] != 0xFF; i += 5)
        {
            if (prelogin[i] == 0x04)
            {
                return prelogin[BinaryPrimitives.ReadUInt16BigEndian(prelogin.AsSpan(i + 1))] == 1;
            }
        }

        return false;
    }

    /// <summary>
    /// VERSION, ENCRYPTION not supported (so no TLS at all), INSTOPT 0, and MARS as asked.
    /// </summary>
    private static byte[] PreloginReply(bool mars)
    {
        byte[][] options = [[16, 0, 0, 0, 0, 0], [0x02], [0x00], [(byte)(mars ? 1 : 0)]];
        byte[] tokens = [0x00, 0x01, 0x02, 0x04];
        var writer = new TokenWriter();
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            writer.Byte(tokens[i]).Byte((byte)(offset >> 8)).Byte((byte)offset).Byte(0).Byte((byte)options[i].Length);
            offset += options[i].Length;
        }

        writer.Byte(0xFF);
        foreach (var option in options)
        {
            writer.Bytes(option);
        }

        return writer.ToArray();
    }

    /// <summary>
    /// Checks the LOGIN7 user name and password; a wrong one gets error 18456.
    /// </summary>
    private bool Login(byte[] login7, string login, string password)
    {
        var requestedPacketSize = BinaryPrimitives.ReadInt32LittleEndian(login7.AsSpan(8));
        var userName = Encoding.Unicode.GetString(LoginField(login7, 40));
        var passwordBytes = LoginField(login7, 44);
        for (var i = 0; i < passwordBytes.Length; i++)
        {
            var b = passwordBytes[i] ^ 0xA5;
            passwordBytes[i] = (byte)((b << 4) | (b >> 4));
        }

        var writer = new TokenWriter();
        if (userName != login || Encoding.Unicode.GetString(passwordBytes) != password)
        {
            writer.Error(18456, 14, $"Login failed for user '{userName}'.")
                .Done(TokenWriter.DoneToken, TokenWriter.DoneError, 0);
            Send(writer.ToArray(), null);
            return false;
        }

        writer.EnvChange(1, "master", "master")
            .EnvChangeCollation()
            .LoginAck("SQL Server stand-in")
            .EnvChange(4, requestedPacketSize.ToString(), _packetSize.ToString())
            .Done(TokenWriter.DoneToken, 0, 0);
        Send(writer.ToArray(), null);
        _packetSize = requestedPacketSize;
        return true;
    }

    private static byte[] LoginField(byte[] login7, int position)
    {
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(login7.AsSpan(position));
        var length = BinaryPrimitives.ReadUInt16LittleEndian(login7.AsSpan(position + 2));
        return login7.AsSpan(offset, length * 2).ToArray();
    }
    #endregion

    #region Requests
    private byte[] Handle(byte type, byte[] payload) => type switch
    {
        SqlBatch => _runner.ExecuteBatch(payload),
        Rpc => _runner.ExecuteRpc(payload),
        Attention => new TokenWriter().Done(TokenWriter.DoneToken, TokenWriter.DoneAttention, 0).ToArray(),
        _ => new TokenWriter().Error(50000, 16, $"Request type 0x{type:X2} is not supported")
            .Done(TokenWriter.DoneToken, TokenWriter.DoneError, 0).ToArray(),
    };

    /// <summary>
    /// Reads TDS packets up to the one marked end of message.
    /// </summary>
    private (byte Type, byte[] Payload) ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            _stream.ReadExactly(header);
            var packet = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - header.Length];
            _stream.ReadExactly(packet);
            message.Write(packet);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], message.ToArray());
            }
        }
    }

    /// <summary>
    /// Reads one SMP frame. Every DATA frame is acknowledged with a window of four more packets,
    /// and a complete request is answered in its own session.
    /// </summary>
    private void ReadSmpFrame()
    {
        var header = new byte[16];
        _stream.ReadExactly(header);
        var sessionId = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
        var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)) - header.Length];
        _stream.ReadExactly(payload);

        switch (header[1])
        {
            case SmpSyn:
                _sessions[sessionId] = new Session();
                return;
            case SmpFin:
                _sessions.Remove(sessionId);
                return;
            case SmpData:
                break;
            default:
                return;
        }

        var session = _sessions[sessionId];
        session.ReceivedSequence = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        WriteSmpHeader(_stream, SmpAck, sessionId, 0, session);

        // A DATA frame carries one TDS packet: its 8-byte header, then the request's next part.
        session.Request.Write(payload, 8, payload.Length - 8);
        if ((payload[1] & 0x01) != 0)
        {
            var request = session.Request.ToArray();
            session.Request.SetLength(0);
            Send(Handle(payload[0], request), sessionId);
        }
    }

    private void WriteSmpHeader(Stream stream, byte flags, ushort sessionId, int dataLength, Session session)
    {
        var header = new byte[16];
        header[0] = 0x53;
        header[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), sessionId);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)(header.Length + dataLength));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), session.SentSequence);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), session.ReceivedSequence + 4);
        stream.Write(header);
    }

    /// <summary>
    /// Sends a reply in TDS packets of the agreed size, each in an SMP DATA frame when the reply
    /// belongs to a session.
    /// </summary>
    private void Send(byte[] reply, ushort? sessionId)
    {
        var output = new MemoryStream();
        var chunkSize = _packetSize - 8;
        byte packetId = 1;
        for (var offset = 0; offset == 0 || offset < reply.Length; offset += chunkSize, packetId++)
        {
            var length = Math.Min(chunkSize, reply.Length - offset);
            if (sessionId is { } id)
            {
                var session = _sessions[id];
                session.SentSequence++;
                WriteSmpHeader(output, SmpData, id, length + 8, session);
            }

            var isLast = offset + length >= reply.Length;
            output.Write([TabularResult, (byte)(isLast ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId, 0]);
            output.Write(reply, offset, length);
        }

        _stream.Write(output.ToArray());
    }
    #endregion
}
