/*
 * Two init-only records hold connection settings for MS SQL and SQLite behind
 * IConnectionParameters.
 */
namespace EventsMigrator;

public record MsSqlConnectionParameters : IConnectionParameters
{
    /// <summary>
    /// Each property is nullable, so a caller may leave any of them unset.
    /// </summary>
    public string? DbName { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
}

public record SqliteConnectionParameters : IConnectionParameters
{
    public string? PathToDbFile { get; init; }
}
