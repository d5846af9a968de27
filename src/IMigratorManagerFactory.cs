/*
 * Declares a factory that builds a migrator manager from a set of migrators.
 */
using EventsMigrator.Migrators;

namespace EventsMigrator;

public interface IMigratorManagerFactory
{
    IMigratorManager Build(IEnumerable<IMigrator> migrators);
}
