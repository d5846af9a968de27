using EventsMigrator.Migrators;
using EventsMigrator.Migrators.Sqlite;

namespace EventsMigrator;

/// <summary>
/// This runs the migrators one after another on one SQL Server connection, after checking that the
/// VNEvent database is recent enough and not yet migrated. When every migrator succeeds, the
/// migration flag is recorded, so a second run is refused.
/// </summary>
public class MigratorManager : IMigratorManager
{
    /// <summary>
    /// The first VNEvent version ([VNEvent].[dbo].[DbVersion]) whose schema the migrators' queries
    /// fit.
    /// </summary>
    public const int MinimumDbVersion = 3;

    private static readonly Guid MigrationFlag = Guid.Parse(BaseSqliteMigrator.MigrationCompleteFlag);

    private readonly IDbConnectorFactory _connectorFactory;
    private readonly IReadOnlyCollection<IMigrator> _migrators;

    public event Action<Progress>? ProgressChanged;

    public MigratorManager(IDbConnectorFactory connectorFactory, IReadOnlyCollection<IMigrator> migrators)
    {
        _connectorFactory = connectorFactory;
        _migrators = migrators;
    }

    /// <summary>
    /// Runs off the caller's thread. A failed connection, a missing or too old version, and an
    /// already migrated database reach the caller as exceptions.
    /// </summary>
    public Task<IReadOnlyCollection<MigrationResult>> StartMigration(MsSqlConnectionParameters connectionParameters, CancellationToken ct) =>
        Task.Run(() => Migrate(connectionParameters, ct));

    private IReadOnlyCollection<MigrationResult> Migrate(MsSqlConnectionParameters connectionParameters, CancellationToken ct)
    {
        // The checks are not cancelled, so that a cancelled run still gives one result per migrator.
        using var connector = _connectorFactory.Build(connectionParameters);
        CheckDbVersion(connector);
        if (connector.HasMigrationFlag([MigrationFlag], CancellationToken.None))
        {
            throw new MigrationAlreadyCompletedException(TextResourcesHelper.GetString(TextResources.MigrationAlreadyCompletedException));
        }

        RaiseProgressChanged(new Progress(TextResourcesHelper.GetString(TextResources.StartingMigrationProgressMessage)));
        var results = new List<MigrationResult>();
        foreach (var migrator in _migrators)
        {
            migrator.MigrationProgressChanged += RaiseProgressChanged;
            try
            {
                results.Add(migrator.StartMigration(connector, ct));
            }
            finally
            {
                migrator.MigrationProgressChanged -= RaiseProgressChanged;
            }
        }

        if (results.All(result => result.Status == MigrationStatus.Success))
        {
            RaiseProgressChanged(new Progress(TextResourcesHelper.GetString(TextResources.RecordingMigrationNoteProgressMessage)));
            connector.SetMigrationFlag(MigrationFlag, ct);
        }

        return results;
    }

    private static void CheckDbVersion(IDbConnector connector)
    {
        using var reader = connector.CreateCommand("SELECT [Version] FROM [VNEvent].[dbo].[DbVersion] ORDER BY [Version] DESC")
            .ExecuteReader(CancellationToken.None);
        if (!reader.Read())
        {
            throw new NoDbVersionException(TextResourcesHelper.GetString(TextResources.VNEventNoVersionDbException));
        }

        if (reader.GetInt32(0) < MinimumDbVersion)
        {
            throw new OldDbVideoNetVersionException(TextResourcesHelper.GetString(TextResources.DbIsTooOldException));
        }
    }

    private void RaiseProgressChanged(Progress progress) => ProgressChanged?.Invoke(progress);
}
