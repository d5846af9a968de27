using System.Data;

namespace EventsMigrator;

/// <summary>
/// This holds a command's text and parameters and runs it through the connector that created it.
/// A null parameter value is kept as DBNull, so it is sent as SQL NULL.
/// </summary>
public class DbConnectorCommand : IDbConnectorCommand
{
    private readonly IDbConnector _connector;
    private readonly Dictionary<string, object> _parameters = new();

    public string CommandText { get; }
    public IReadOnlyDictionary<string, object> Parameters => _parameters;

    public DbConnectorCommand(IDbConnector connector, string commandText)
    {
        _connector = connector;
        CommandText = commandText;
    }

    public IDbConnectorCommand AddParameter(string columnName, object? value)
    {
        _parameters[columnName] = value ?? DBNull.Value;
        return this;
    }

    public IDbConnectorCommand AddParameters<T>(IEnumerable<string> keys, IEnumerable<T> values)
    {
        foreach (var (key, value) in keys.Zip(values))
        {
            AddParameter(key, value);
        }

        return this;
    }

    public IDataReader ExecuteReader(CancellationToken ct, IDbTransaction? transaction = null, int timeoutSeconds = -1) =>
        _connector.ExecuteReader(this, ct, transaction, timeoutSeconds);

    public void ExecuteNonQuery(CancellationToken ct, IDbTransaction? transaction = null, int timeoutSeconds = -1) =>
        _connector.ExecuteNonQuery(this, ct, transaction, timeoutSeconds);
}
