/*
 * Declares an asynchronous, cancellable migration run from SQL Server parameters that reports
 * progress by event and returns a result collection.
 */
using EventsMigrator.Migrators;

namespace EventsMigrator;

public interface IMigratorManager
{
    event Action<Progress> ProgressChanged;
    Task<IReadOnlyCollection<MigrationResult>> StartMigration(MsSqlConnectionParameters connectionParameters, CancellationToken ct);
}
