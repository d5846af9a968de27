// Stand-in for SQL Server, not a real one: runs the T-SQL that a client sends on SQLite, and
// answers with TDS result tokens.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// One SQLite connection per client, with every &lt;Name&gt;.db of the databases folder attached
/// under its name. Only what SQLite lacks is translated: three-part names, and
/// "IF OBJECT_ID(...) IS NULL CREATE TABLE". GUIDs are compared as upper-case text.
/// </summary>
internal sealed class SqlRunner : IDisposable
{
    private const ushort SpExecuteSqlProcId = 10;

    private enum ColumnKind { Guid, DateTime2, Int, BigInt, Float, NVarChar, VarBinary }

    private record Result(string[] Names, ColumnKind[] Kinds, List<object[]> Rows);

    /// <summary>
    /// Tables created without a database prefix go into this in-memory main database and are lost
    /// when the client disconnects. In SQL Server they would persist in the current database, which
    /// the login reply sets to master.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public SqlRunner(string databasesDirPath)
    {
        _connection.Open();
        // Only the .db files present when a client connects are attached. A file added later is
        // seen only by later clients.
        foreach (var filePath in Directory.GetFiles(databasesDirPath, "*.db"))
        {
            using var attach = _connection.CreateCommand();
            attach.CommandText = $"ATTACH DATABASE @path AS [{Path.GetFileNameWithoutExtension(filePath)}]";
            attach.Parameters.AddWithValue("@path", filePath);
            attach.ExecuteNonQuery();
        }
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// A SQL batch: ALL_HEADERS, then the UTF-16 text.
    /// </summary>
    public byte[] ExecuteBatch(byte[] payload)
    {
        var headersLength = BinaryPrimitives.ReadInt32LittleEndian(payload);
        return Execute(Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength), [], false);
    }

    /// <summary>
    /// An RPC: only sp_executesql, whose first two parameters are the statement and the
    /// declaration of the others.
    /// </summary>
    public byte[] ExecuteRpc(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        reader.Skip(BinaryPrimitives.ReadInt32LittleEndian(payload));
        if (reader.UShort() != 0xFFFF || reader.UShort() != SpExecuteSqlProcId)
        {
            return ErrorReply("Only sp_executesql is supported", true);
        }

        reader.UShort();
        var parameters = new List<KeyValuePair<string, object>>();
        try
        {
            while (reader.HasMore)
            {
                var name = reader.BVarChar();
                reader.Byte();
                parameters.Add(new(name, reader.Value()));
            }
        }
        catch (NotSupportedException e)
        {
            return ErrorReply(e.Message, true);
        }

        return Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), true);
    }

    private static byte[] ErrorReply(string message, bool isRpc) =>
        new TokenWriter().Error(50000, 16, message)
            .Done(isRpc ? TokenWriter.DoneProcToken : TokenWriter.DoneToken, TokenWriter.DoneError, 0).ToArray();

    /// <summary>
    /// No other T-SQL is rewritten. Any syntax SQLite does not accept fails here, where SQL Server
    /// would run it.
    /// </summary>
    private static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"IF\s+OBJECT_ID\s*\(\s*N?'[^']*'\s*\)\s+IS\s+NULL\s+CREATE\s+TABLE", "CREATE TABLE IF NOT EXISTS", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"(\[\w+\])\.\[dbo\]\.", "$1.", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Runs the SQL and builds the whole reply before any of it is sent, so that an error of
    /// SQLite or of a value's conversion goes back alone, as an ERROR token.
    /// </summary>
    private byte[] Execute(string sql, IReadOnlyList<KeyValuePair<string, object>> parameters, bool isRpc)
    {
        var writer = new TokenWriter();
        var innerDone = isRpc ? TokenWriter.DoneInProcToken : TokenWriter.DoneToken;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = Translate(sql);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }

            using var reader = command.ExecuteReader();
            var hasResults = false;
            do
            {
                if (reader.FieldCount > 0)
                {
                    var rowCount = WriteResult(writer, ReadResult(reader));
                    writer.Done(innerDone, TokenWriter.DoneMore | TokenWriter.DoneCount, rowCount);
                    hasResults = true;
                }
            } while (reader.NextResult());

            if (!hasResults)
            {
                writer.Done(innerDone, TokenWriter.DoneMore | TokenWriter.DoneCount, Math.Max(reader.RecordsAffected, 0));
            }
        }
        catch (Exception e)
        {
            // Every failure goes back as error 50000, severity 16, with SQLite's or .NET's
            // message. SQL Server would send the number and text of the actual error.
            return ErrorReply(e.Message, isRpc);
        }

        return writer.Done(isRpc ? TokenWriter.DoneProcToken : TokenWriter.DoneToken, 0, 0).ToArray();
    }

    #region Results
    private static Result ReadResult(SqliteDataReader reader)
    {
        var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var declaredTypes = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }

        var kinds = declaredTypes.Select((type, i) => KindOf(type, rows.Select(row => row[i]).ToList())).ToArray();
        return new Result(names, kinds, rows);
    }

    /// <summary>
    /// The SQL Server type of a column, from its declared SQLite type; an expression such as
    /// COUNT(*) is typed by its values, an integer as int when every value fits.
    /// </summary>
    private static ColumnKind KindOf(string declaredType, List<object> values)
    {
        var type = declaredType.ToUpperInvariant();
        // SQL Server types a column by its declaration alone, so there the type would not change
        // with the rows returned. Here one large value turns a whole INT column into bigint.
        var fitsInt = values.All(v => v is not long l || l is >= int.MinValue and <= int.MaxValue);
        return type switch
        {
            _ when type.Contains("UNIQUEIDENTIFIER") => ColumnKind.Guid,
            _ when type.Contains("DATE") => ColumnKind.DateTime2,
            _ when type.Contains("BIGINT") => ColumnKind.BigInt,
            _ when type.Contains("INT") => fitsInt ? ColumnKind.Int : ColumnKind.BigInt,
            _ when type.Contains("CHAR") || type.Contains("TEXT") => ColumnKind.NVarChar,
            _ when type.Contains("BINARY") || type.Contains("BLOB") => ColumnKind.VarBinary,
            _ when type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB") => ColumnKind.Float,
            _ => ColumnKind.NVarChar,
        };
    }

    /// <summary>
    /// Writes COLMETADATA and one ROW per row, and returns the row count.
    /// </summary>
    private static int WriteResult(TokenWriter writer, Result result)
    {
        writer.Byte(0x81).UShort((ushort)result.Names.Length);
        for (var i = 0; i < result.Names.Length; i++)
        {
            writer.UInt(0).UShort(0x0001);
            _ = result.Kinds[i] switch
            {
                ColumnKind.Guid => writer.Byte(0x24).Byte(16),
                ColumnKind.DateTime2 => writer.Byte(0x2A).Byte(7),
                ColumnKind.Int => writer.Byte(0x26).Byte(4),
                ColumnKind.BigInt => writer.Byte(0x26).Byte(8),
                ColumnKind.Float => writer.Byte(0x6D).Byte(8),
                ColumnKind.NVarChar => writer.Byte(0xE7).UShort(0xFFFF).Bytes(TokenWriter.Collation),
                _ => writer.Byte(0xA5).UShort(0xFFFF),
            };
            writer.BVarChar(result.Names[i]);
        }

        foreach (var row in result.Rows)
        {
            writer.Byte(0xD1);
            for (var i = 0; i < row.Length; i++)
            {
                WriteValue(writer, result.Kinds[i], row[i]);
            }
        }

        return result.Rows.Count;
    }

    private static void WriteValue(TokenWriter writer, ColumnKind kind, object value)
    {
        if (value is DBNull)
        {
            _ = kind is ColumnKind.NVarChar or ColumnKind.VarBinary ? writer.Plp(null) : writer.Byte(0);
            return;
        }

        switch (kind)
        {
            case ColumnKind.Guid:
                writer.Byte(16).Bytes((value is byte[] bytes ? new Guid(bytes) : Guid.Parse((string)value)).ToByteArray());
                break;
            case ColumnKind.DateTime2:
                var dateTime = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                var time = BitConverter.GetBytes(dateTime.TimeOfDay.Ticks);
                var days = BitConverter.GetBytes(dateTime.Date.Ticks / TimeSpan.TicksPerDay);
                writer.Byte(8).Bytes(time[..5]).Bytes(days[..3]);
                break;
            case ColumnKind.Int:
                writer.Byte(4).Int(Convert.ToInt32(value));
                break;
            case ColumnKind.BigInt:
                writer.Byte(8).Long(Convert.ToInt64(value));
                break;
            case ColumnKind.Float:
                writer.Byte(8).Double(Convert.ToDouble(value));
                break;
            case ColumnKind.NVarChar:
                writer.Plp(Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!));
                break;
            default:
                writer.Plp(value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!));
                break;
        }
    }
    #endregion

    /// <summary>
    /// Reads RPC parameter values: GUIDs as upper-case text, integers as long, datetime as
    /// DateTime, nvarchar/ntext as string, varbinary as bytes, NULL as DBNull.
    /// </summary>
    private sealed class PayloadReader(byte[] payload)
    {
        private int _position;

        public bool HasMore => _position < payload.Length;

        public void Skip(int count) => _position += count;

        public byte Byte() => payload[_position++];

        public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

        public string BVarChar() => Encoding.Unicode.GetString(Take(Byte() * 2));

        public object Value()
        {
            var type = Byte();
            switch (type)
            {
                case 0x24:
                    Byte();
                    return Byte() == 0 ? DBNull.Value : new Guid(Take(16)).ToString().ToUpperInvariant();
                case 0x26:
                    Byte();
                    return Byte() switch
                    {
                        0 => DBNull.Value,
                        1 => (long)Byte(),
                        2 => (long)BinaryPrimitives.ReadInt16LittleEndian(Take(2)),
                        4 => (long)BinaryPrimitives.ReadInt32LittleEndian(Take(4)),
                        _ => BinaryPrimitives.ReadInt64LittleEndian(Take(8)),
                    };
                case 0x6F:
                    Byte();
                    return Byte() switch
                    {
                        0 => DBNull.Value,
                        4 => new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort()),
                        _ => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(Take(4)))
                            .AddTicks(BinaryPrimitives.ReadUInt32LittleEndian(Take(4)) * TimeSpan.TicksPerSecond / 300),
                    };
                case 0xE7:
                    var maxChars = UShort();
                    Skip(TokenWriter.Collation.Length);
                    return Text(maxChars == 0xFFFF ? Plp() : Sized(UShort(), 0xFFFF));
                case 0xA5:
                    var maxBytes = UShort();
                    return (object?)(maxBytes == 0xFFFF ? Plp() : Sized(UShort(), 0xFFFF)) ?? DBNull.Value;
                case 0x63:
                    Skip(4 + TokenWriter.Collation.Length);
                    return Text(Sized(BinaryPrimitives.ReadInt32LittleEndian(Take(4)), -1));
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
            }
        }

        private static object Text(byte[]? bytes) => bytes is null ? DBNull.Value : Encoding.Unicode.GetString(bytes);

        private byte[]? Sized(int length, int nullLength) => length == nullLength ? null : Take(length).ToArray();

        private byte[]? Plp()
        {
            if (BinaryPrimitives.ReadUInt64LittleEndian(Take(8)) == ulong.MaxValue)
            {
                return null;
            }

            var value = new MemoryStream();
            for (int chunk; (chunk = BinaryPrimitives.ReadInt32LittleEndian(Take(4))) > 0;)
            {
                value.Write(Take(chunk));
            }

            return value.ToArray();
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            _position += count;
            return payload.AsSpan(_position - count, count);
        }
    }
}
