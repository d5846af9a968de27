namespace EventsMigrator;

/// <summary>
/// This builds VNWatcher instances.
/// </summary>
public class VNWatcherFactory : IVNWatcherFactory
{
    public IVNWatcher Build() => new VNWatcher();
}
