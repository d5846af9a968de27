namespace EventsMigrator;

/// <summary>
/// This copies a file into the destination folder under its own name, creating the folder and
/// replacing an older file. It copies nothing when the drive has less free space than the file.
/// </summary>
public class Deployer : IDeployer
{
    private readonly string _destinationDirPath;

    public Deployer(string destinationDirPath) => _destinationDirPath = destinationDirPath;

    public async Task DeployAsync(string sourceFilePath)
    {
        Directory.CreateDirectory(_destinationDirPath);
        if (new DriveInfo(Path.GetFullPath(_destinationDirPath)).AvailableFreeSpace < new FileInfo(sourceFilePath).Length)
        {
            throw new DeployNotEnoughSpaceException(TextResourcesHelper.GetString(TextResources.DeployNotEnoughSpaceException));
        }

        await using var source = File.OpenRead(sourceFilePath);
        await using var destination = File.Create(Path.Combine(_destinationDirPath, Path.GetFileName(sourceFilePath)));
        await source.CopyToAsync(destination);
    }
}
