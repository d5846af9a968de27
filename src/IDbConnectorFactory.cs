/*
 * Declares a factory that builds a database connector from connection parameters.
 */
namespace EventsMigrator;

public interface IDbConnectorFactory
{
    IDbConnector Build(IConnectionParameters parameters);
}
