namespace EventsMigrator;

/// <summary>
/// This deletes every file and folder that a folder holds, and keeps the folder.
/// </summary>
public class Cleaner : ICleaner
{
    public void Clean(string dirPath)
    {
        foreach (var filePath in Directory.EnumerateFiles(dirPath))
        {
            File.Delete(filePath);
        }

        foreach (var subDirPath in Directory.EnumerateDirectories(dirPath))
        {
            Directory.Delete(subDirPath, true);
        }
    }
}
