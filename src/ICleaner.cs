/*
 * Declares a contract for cleaning up a directory given its path.
 */
namespace EventsMigrator;

public interface ICleaner
{
    void Clean(string dirPath);
}
