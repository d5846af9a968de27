using System.Data.SqlClient;

namespace EventsMigrator;

/// <summary>
/// This reads VN's settings: the SQL Server connection string kept in the file SettingsFileName in
/// the VN folder.
/// </summary>
public class ConfigReader : IConfigReader
{
    /// <summary>
    /// One line such as "Data Source=HOST\INSTANCE;User ID=vn;Password=secret".
    /// </summary>
    public const string SettingsFileName = "ConnectionString.txt";

    public string GetDefaultVNPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VN");

    public async Task<MsSqlConnectionParameters> GetConnectionParameters(string vnPath)
    {
        var connectionString = await File.ReadAllTextAsync(Path.Combine(vnPath, SettingsFileName));
        var builder = new SqlConnectionStringBuilder(connectionString.Trim());
        return new MsSqlConnectionParameters
        {
            DbName = builder.DataSource,
            Username = builder.UserID,
            Password = builder.Password,
        };
    }
}
