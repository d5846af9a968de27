/*
 * Tests the SQLite connector that the factory builds, and each test instance gets its own randomly
 * named database path in the temp folder. One test checks that a migration flag lookup over
 * several ids succeeds only after one of them has been set. The other checks that parameter names
 * pair with values by position and that a null value is stored as SQL NULL.
 */
namespace EventsMigrator.Tests;

/// <summary>
/// The connector on a SQLite file: migration flags, and parameters sent with a command.
/// </summary>
public class DbConnectorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this Guid-based path keeps tests from sharing
    /// a database file.
    /// </summary>
    private readonly string _dbFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");
    private readonly IDbConnector _connector;

    public DbConnectorTests() =>
        _connector = new DbConnectorFactory().Build(new SqliteConnectionParameters { PathToDbFile = _dbFilePath });

    public void Dispose()
    {
        // The connector is disposed before the file is deleted, so the delete runs after the
        // connector is done with the file.
        _connector.Dispose();
        File.Delete(_dbFilePath);
    }

    [Fact]
    public void MigrationFlagIsFoundOnlyAfterItIsSet()
    {
        Guid flag = Guid.NewGuid(), otherFlag = Guid.NewGuid();

        Assert.True(_connector.IsConnected);
        // Neither id has been set yet, so a lookup over both returns false.
        Assert.False(_connector.HasMigrationFlag([flag, otherFlag], CancellationToken.None));

        _connector.SetMigrationFlag(flag, CancellationToken.None);

        // The set flag is found wherever it sits in the list, and a list without it still gives
        // false.
        Assert.True(_connector.HasMigrationFlag([otherFlag, flag], CancellationToken.None));
        Assert.False(_connector.HasMigrationFlag([otherFlag], CancellationToken.None));
    }

    [Fact]
    public void ParametersArePairedInOrderAndNullIsSentAsNull()
    {
        _connector.CreateCommand("CREATE TABLE [T] ([A] INTEGER, [B] TEXT, [C] BLOB)").ExecuteNonQuery(CancellationToken.None);
        // Names and values pair by position, so "B" gets "b" and "A" gets 7 whatever the column
        // order in the SQL.
        _connector.CreateCommand("INSERT INTO [T] ([A], [B], [C]) VALUES (@A, @B, @C)")
            .AddParameters(["B", "A"], new object[] { "b", 7 })
            .AddParameter("C", null!)
            .ExecuteNonQuery(CancellationToken.None);

        // In SQLite, "[C] IS NULL" yields 1 when C holds NULL, so reading 1L at index 2 shows the
        // null parameter arrived as NULL.
        using var reader = _connector.CreateCommand("SELECT [A], [B], [C] IS NULL FROM [T] WHERE [A] = @A")
            .AddParameter("A", 7)
            .ExecuteReader(CancellationToken.None);

        Assert.True(reader.Read());
        Assert.Equal("b", reader.GetString(1));
        Assert.Equal(1L, reader.GetInt64(2));
    }
}
