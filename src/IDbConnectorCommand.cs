/*
 * Declares a database command holding its text and named parameters. AddParameter and
 * AddParameters return the command, so calls chain, as the migrator's inserts do, before
 * ExecuteReader or ExecuteNonQuery runs it.
 */
using System.Data;
using System.Data.Common;

namespace EventsMigrator;

public interface IDbConnectorCommand
{
    string CommandText { get; }
    IReadOnlyDictionary<string, object> Parameters { get; }
    IDbConnectorCommand AddParameter(string columnName, object value);
    IDbConnectorCommand AddParameters<T>(IEnumerable<string> keys, IEnumerable<T> values);
    IDataReader ExecuteReader(CancellationToken ct, IDbTransaction? transaction = null, int timeoutSeconds = -1);
    void ExecuteNonQuery(CancellationToken ct, IDbTransaction? transaction = null, int timeoutSeconds = -1);
}
