namespace EventsMigrator;

/// <summary>
/// This marks the parameters that a connector connects with: SQL Server ones or a SQLite file.
/// </summary>
public interface IConnectionParameters
{
}
