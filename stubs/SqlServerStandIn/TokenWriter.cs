// Stand-in for SQL Server, not a real one: writes the TDS tokens that its replies are made of.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Builds a TDS token stream: little-endian numbers, UTF-16 strings, and the few tokens that the
/// stand-in sends (ENVCHANGE, LOGINACK, ERROR, DONE and the result tokens).
/// </summary>
internal sealed class TokenWriter
{
    public const byte DoneToken = 0xFD;
    public const byte DoneProcToken = 0xFE;
    public const byte DoneInProcToken = 0xFF;
    public const ushort DoneMore = 0x01;
    public const ushort DoneError = 0x02;
    public const ushort DoneCount = 0x10;
    public const ushort DoneAttention = 0x20;

    /// <summary>
    /// Latin1_General, case-insensitive (LCID 1033, sort id 52).
    /// </summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _writer;

    public TokenWriter() => _writer = new BinaryWriter(_buffer, Encoding.Unicode);

    public byte[] ToArray() => _buffer.ToArray();

    public TokenWriter Byte(byte value) { _writer.Write(value); return this; }
    public TokenWriter UShort(ushort value) { _writer.Write(value); return this; }
    public TokenWriter Int(int value) { _writer.Write(value); return this; }
    public TokenWriter UInt(uint value) { _writer.Write(value); return this; }
    public TokenWriter Long(long value) { _writer.Write(value); return this; }
    public TokenWriter ULong(ulong value) { _writer.Write(value); return this; }
    public TokenWriter Double(double value) { _writer.Write(value); return this; }
    public TokenWriter Bytes(byte[] value) { _writer.Write(value); return this; }

    /// <summary>
    /// A string with a one-byte length in characters.
    /// </summary>
    public TokenWriter BVarChar(string value) => Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));

    /// <summary>
    /// A partially length-prefixed value: total length, one chunk, terminator; null is all ones.
    /// </summary>
    public TokenWriter Plp(byte[]? value)
    {
        if (value is null)
        {
            return ULong(ulong.MaxValue);
        }

        ULong((ulong)value.Length);
        if (value.Length > 0)
        {
            UInt((uint)value.Length).Bytes(value);
        }

        return UInt(0);
    }

    public TokenWriter EnvChange(byte type, string newValue, string oldValue)
    {
        var token = new TokenWriter().Byte(type).BVarChar(newValue).BVarChar(oldValue).ToArray();
        return Byte(0xE3).UShort((ushort)token.Length).Bytes(token);
    }

    public TokenWriter EnvChangeCollation()
    {
        var token = new TokenWriter().Byte(7).Byte((byte)Collation.Length).Bytes(Collation).Byte(0).ToArray();
        return Byte(0xE3).UShort((ushort)token.Length).Bytes(token);
    }

    /// <summary>
    /// Accepts the login as TDS 7.4.
    /// </summary>
    public TokenWriter LoginAck(string programName)
    {
        var token = new TokenWriter().Byte(1).Bytes([0x74, 0x00, 0x00, 0x04]).BVarChar(programName)
            .Bytes([16, 0, 0, 0]).ToArray();
        return Byte(0xAD).UShort((ushort)token.Length).Bytes(token);
    }

    public TokenWriter Error(int number, byte errorClass, string message)
    {
        var token = new TokenWriter().Int(number).Byte(1).Byte(errorClass)
            .UShort((ushort)message.Length).Bytes(Encoding.Unicode.GetBytes(message))
            .BVarChar("SqlServerStandIn").BVarChar(string.Empty).Int(1).ToArray();
        return Byte(0xAA).UShort((ushort)token.Length).Bytes(token);
    }

    public TokenWriter Done(byte token, ushort status, long rowCount) =>
        Byte(token).UShort(status).UShort(0).Long(rowCount);
}
