namespace EventsMigrator;

/// <summary>
/// This builds a DbConnector already connected with the given parameters.
/// </summary>
public class DbConnectorFactory : IDbConnectorFactory
{
    public IDbConnector Build(IConnectionParameters parameters)
    {
        var connector = new DbConnector();
        connector.Connect(parameters);
        return connector;
    }
}
