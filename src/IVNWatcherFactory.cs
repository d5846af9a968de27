namespace EventsMigrator;

/// <summary>
/// Declares a factory that builds a VN watcher with no arguments.
/// </summary>
public interface IVNWatcherFactory
{
    IVNWatcher Build();
}
