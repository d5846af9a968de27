/*
 * Declares reading a default VN path and, asynchronously, SQL Server connection parameters for a
 * path.
 */
using System.Data.SqlClient;

namespace EventsMigrator;

public interface IConfigReader
{
    string GetDefaultVNPath();
    Task<MsSqlConnectionParameters> GetConnectionParameters(string vnPath);
}
