/*
 * Declares a factory that builds a deployer for a destination directory.
 */
namespace EventsMigrator;

public interface IDeployerFactory
{
    IDeployer Build(string destinationDirPath);
}
