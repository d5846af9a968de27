using System.Data;

namespace EventsMigrator.Utils;

/// <summary>
/// This reads a nullable GUID column, giving Guid.Empty for NULL.
/// </summary>
public static class DataReaderExtensions
{
    public static Guid GetGuidOrEmpty(this IDataReader reader, int i) =>
        reader.IsDBNull(i) ? Guid.Empty : reader.GetGuid(i);
}
