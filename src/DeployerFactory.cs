namespace EventsMigrator;

/// <summary>
/// This builds a Deployer for the given destination folder.
/// </summary>
public class DeployerFactory : IDeployerFactory
{
    public IDeployer Build(string destinationDirPath) => new Deployer(destinationDirPath);
}
