/*
 * Defines the migration contracts: a factory builds a migrator for one event type and set of
 * directories, and callers run it with a database connector and cancellation token while
 * subscribing to its progress event.
 */
using EventsMigrator.Migrators.Sqlite;
using System;
using System.Threading;

namespace EventsMigrator.Migrators
{
    public enum MigrationStatus
    {
        Success,
        Failure
    }

    public interface IMigrator
    {
        string Name { get; }
        string DbName { get; }
        EventType EventType { get; }
        string DestinationDirPath { get; }

        event Action<Progress> MigrationProgressChanged;

        MigrationResult StartMigration(IDbConnector msSqlConnector, CancellationToken token);
    }

    public interface IMigratorFactory
    {
        IMigrator BuildSqliteMigrator(EventType eventType, string destinationDirPath, string tempDbDirPath, string templatesDirPath);
    }
}
