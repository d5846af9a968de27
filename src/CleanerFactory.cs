namespace EventsMigrator;

/// <summary>
/// This builds Cleaner instances.
/// </summary>
public class CleanerFactory : ICleanerFactory
{
    public ICleaner Build() => new Cleaner();
}
