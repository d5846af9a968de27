namespace EventsMigrator.Utils;

/// <summary>
/// This gives the GUID text form that the migrators write and look rows up by.
/// </summary>
public static class GuidExtensions
{
    public static string ToUpper(this Guid guid) => guid.ToString().ToUpperInvariant();
}
