using EventsMigrator.Migrators;
using EventsMigrator.Migrators.Sqlite;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;

namespace EventsMigrator.Tests;

/// <summary>
/// Source databases made from the stand-in's schema files and served by the stand-in on a free
/// loopback port, a VN folder to migrate into, and the program's own classes to migrate with.
/// </summary>
internal sealed class SourceServer : IDisposable
{
    public const string Login = "vn";
    public const string Password = "secret";

    private readonly string _rootDirPath = Directory.CreateTempSubdirectory("migrator-tests-").FullName;
    private readonly TdsServer _server;

    public string DbDirPath => Path.Combine(_rootDirPath, "db");
    public string VNDirPath => Path.Combine(_rootDirPath, "VN");
    public string TemplatesDirPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Templates");

    public SourceServer(int? version = MigratorManager.MinimumDbVersion)
    {
        Directory.CreateDirectory(DbDirPath);
        foreach (var dbName in new[] { "VNEvent", "PrinoNix" })
        {
            Execute(dbName, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, $"{dbName}.sql")));
        }

        if (version is not null)
        {
            Execute("VNEvent", "INSERT INTO [DbVersion] VALUES (@p0)", version);
        }

        _server = new TdsServer(DbDirPath, 0, Login, Password);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_rootDirPath, true);
    }

    public static string NewId() => Guid.NewGuid().ToString().ToUpperInvariant();

    public MsSqlConnectionParameters Parameters(string password = Password) =>
        new() { DbName = $"127.0.0.1,{_server.Port}", Username = Login, Password = password };

    public void Execute(string dbName, string sql, params object?[] values)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(DbDirPath, dbName)}.db;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
        {
            command.Parameters.AddWithValue($"@p{i}", values[i] ?? DBNull.Value);
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds a message with an English and a Russian text, and returns its id.
    /// </summary>
    public string AddText(string englishText)
    {
        var textId = NewId();
        Execute("VNEvent", "INSERT INTO [MessageTexts] VALUES (@p0, 'en', @p1), (@p0, 'ru', 'ru: ' || @p1)", textId, englishText);
        return textId;
    }

    /// <summary>
    /// An event without a person has neither a sub-subject id nor a sub-subject type.
    /// </summary>
    public void AddEvent(string dbName, string messageTypeId, string textId, string? personId = null, string? keyId = null, string? divisionId = null, string? positionId = null) =>
        Execute(dbName, "INSERT INTO [Event] VALUES ('2026-01-02 03:04:05', @p0, @p0, 'Door 1', @p1, @p0, @p2, @p3, @p7, @p0, 'admin', @p4, @p5, @p6)",
            NewId(), messageTypeId, textId, personId, divisionId, keyId, positionId, personId is null ? null : NewId());

    /// <summary>
    /// Builds the migrators and the manager as the program does, into a fresh temp folder.
    /// </summary>
    public IMigratorManager BuildManager(params EventType[] eventTypes)
    {
        var tempDirPath = Directory.CreateTempSubdirectory().FullName;
        var migratorFactory = new MigratorFactory(new DbConnectorFactory());
        var migrators = eventTypes.Select(t => migratorFactory.BuildSqliteMigrator(t, VNDirPath, tempDirPath, TemplatesDirPath));
        return new MigratorManagerFactory(new DbConnectorFactory()).Build(migrators);
    }

    public List<MigrationResult> Migrate(params EventType[] eventTypes) =>
        BuildManager(eventTypes).StartMigration(Parameters(), CancellationToken.None).Result.ToList();

    public static List<object?[]> Rows(string dbFilePath, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={dbFilePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
        }

        return rows;
    }
}
