using EventsMigrator.Migrators;

namespace EventsMigrator;

/// <summary>
/// This builds a MigratorManager that connects through the given connector factory.
/// </summary>
public class MigratorManagerFactory : IMigratorManagerFactory
{
    private readonly IDbConnectorFactory _connectorFactory;

    public MigratorManagerFactory(IDbConnectorFactory connectorFactory) => _connectorFactory = connectorFactory;

    public IMigratorManager Build(IEnumerable<IMigrator> migrators) => new MigratorManager(_connectorFactory, migrators.ToList());
}
