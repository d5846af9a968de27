/*
 * Wraps one open ADO.NET connection and turns IDbConnectorCommand objects into provider commands.
 * Connect picks SQL Server or SQLite from the runtime type of the parameters. Every later call
 * goes through Connection, so Connect must come first. Commands made by CreateCommand keep a
 * reference back to this connector and return here to run. CreateDbCommand then copies their text,
 * transaction, timeout and parameters onto a fresh DbCommand. The migration-flag methods create
 * the flags table on demand, so a database that lacks it reads as not migrated.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace EventsMigrator;

/// <summary>
/// This is the ADO.NET connector: SQL Server through System.Data.SqlClient for
/// MsSqlConnectionParameters, and a SQLite file through Microsoft.Data.Sqlite for
/// SqliteConnectionParameters. SQL Server connections use MARS, because the migrators query
/// message texts while their events reader is still open.
/// </summary>
public class DbConnector : IDbConnector
{
    /// <summary>
    /// Null until Connect runs. It is assigned before Open, so it stays set even if opening fails,
    /// and IsConnected then reports false.
    /// </summary>
    private DbConnection? _connection;

    /// <summary>
    /// Every command path reads the connection through here, so calling one before Connect throws
    /// InvalidOperationException rather than a null reference.
    /// </summary>
    private DbConnection Connection => _connection ?? throw new InvalidOperationException("Not connected");

    /// <summary>
    /// Migration flags live in VNEvent on SQL Server, and in the file itself on SQLite.
    /// </summary>
    private string FlagsTableName => Connection is SqlConnection ? "[VNEvent].[dbo].[MigrationFlags]" : "[MigrationFlags]";

    public bool IsConnected => _connection?.State == ConnectionState.Open;

    public void Connect(IConnectionParameters parameters)
    {
        // Null SQL Server fields are passed as empty strings. SQLite pooling is off, so disposing
        // the connection releases the database file instead of keeping it in a pool.
        _connection = parameters switch
        {
            MsSqlConnectionParameters msSql => new SqlConnection(new SqlConnectionStringBuilder
            {
                DataSource = msSql.DbName ?? string.Empty,
                UserID = msSql.Username ?? string.Empty,
                Password = msSql.Password ?? string.Empty,
                MultipleActiveResultSets = true,
            }.ConnectionString),
            SqliteConnectionParameters sqlite => new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = sqlite.PathToDbFile,
                Pooling = false,
            }.ConnectionString),
            _ => throw new NotSupportedException($"Unexpected connection parameters '{parameters.GetType().Name}'"),
        };
        _connection.Open();
    }

    public IDbConnectorCommand CreateCommand(string commandText) => new DbConnectorCommand(this, commandText);

    /// <summary>
    /// The transaction must be passed back into calls on this connector, because CreateDbCommand
    /// casts it to DbTransaction.
    /// </summary>
    public IDbTransaction StartTransaction() => Connection.BeginTransaction();

    /// <summary>
    /// The command object is not disposed here. The caller owns the returned reader and must
    /// dispose it.
    /// </summary>
    public IDataReader ExecuteReader(IDbConnectorCommand command, CancellationToken ct, IDbTransaction? transaction = null, int timeoutSeconds = -1) =>
        CreateDbCommand(command, ct, transaction, timeoutSeconds).ExecuteReader();

    public void ExecuteNonQuery(IDbConnectorCommand command, CancellationToken ct, IDbTransaction? transaction = null, int timeoutSeconds = -1)
    {
        using var dbCommand = CreateDbCommand(command, ct, transaction, timeoutSeconds);
        dbCommand.ExecuteNonQuery();
    }

    public bool HasMigrationFlag(Guid[] flags, CancellationToken ct)
    {
        CreateFlagsTableIfMissing(ct);
        // For two flags this yields Flag0 and Flag1, so the query reads IN (@Flag0, @Flag1), and
        // AddParameters pairs each name with the flag at the same index.
        var names = flags.Select((_, i) => $"Flag{i}").ToList();
        using var reader = CreateCommand(
                $"SELECT COUNT(*) FROM {FlagsTableName} WHERE [Flag] IN ({string.Join(", ", names.Select(n => $"@{n}"))})")
            .AddParameters(names, flags)
            .ExecuteReader(ct);
        // True when at least one of the given flags has a row.
        return reader.Read() && reader.GetInt32(0) > 0;
    }

    public void SetMigrationFlag(Guid flag, CancellationToken ct)
    {
        CreateFlagsTableIfMissing(ct);
        CreateCommand($"INSERT INTO {FlagsTableName} ([Flag]) VALUES (@Flag)")
            .AddParameter("Flag", flag)
            .ExecuteNonQuery(ct);
    }

    public void Dispose() => _connection?.Dispose();

    private void CreateFlagsTableIfMissing(CancellationToken ct)
    {
        var createIfMissing = Connection is SqlConnection
            ? $"IF OBJECT_ID(N'VNEvent.dbo.MigrationFlags') IS NULL CREATE TABLE {FlagsTableName}"
            : $"CREATE TABLE IF NOT EXISTS {FlagsTableName}";
        // Runs outside any transaction, before the flag query or insert that needs the table.
        CreateCommand($"{createIfMissing} ([Flag] UNIQUEIDENTIFIER NOT NULL)").ExecuteNonQuery(ct);
    }

    /// <summary>
    /// A timeout of -1 keeps the provider's default.
    /// </summary>
    private DbCommand CreateDbCommand(IDbConnectorCommand command, CancellationToken ct, IDbTransaction? transaction, int timeoutSeconds)
    {
        // Cancellation is checked only here, before the command is built. The token is not handed
        // to the provider, so a running command is not interrupted by it.
        ct.ThrowIfCancellationRequested();
        var dbCommand = Connection.CreateCommand();
        dbCommand.CommandText = command.CommandText;
        dbCommand.Transaction = (DbTransaction?)transaction;
        // Any negative value, not only -1, leaves the provider default; zero is passed on as it
        // is.
        if (timeoutSeconds >= 0)
        {
            dbCommand.CommandTimeout = timeoutSeconds;
        }

        foreach (var (name, value) in command.Parameters)
        {
            var parameter = dbCommand.CreateParameter();
            // Names are stored without the @ prefix and gain it only here, which matches the @Name
            // placeholders in the SQL text.
            parameter.ParameterName = $"@{name}";
            parameter.Value = value;
            dbCommand.Parameters.Add(parameter);
        }

        return dbCommand;
    }
}
