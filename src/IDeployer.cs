/*
 * Declares asynchronous deployment of a file given by its source path.
 */
namespace EventsMigrator;

public interface IDeployer
{
    Task DeployAsync(string sourceFilePath);
}
