/*
 * Declares a disposable database connection that is connected with parameters, checks or sets
 * migration flag GUIDs, and builds commands. It starts transactions and runs readers or
 * non-queries, each with an optional transaction and timeout.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Serilog;

namespace EventsMigrator;

public interface IDbConnector : IDisposable
{
    bool IsConnected { get; }
    bool HasMigrationFlag(Guid[] flags, CancellationToken ct);
    void SetMigrationFlag(Guid flag, CancellationToken ct);
    void Connect(IConnectionParameters parameters);
    IDbConnectorCommand CreateCommand(string commandText);
    IDbTransaction StartTransaction();
    IDataReader ExecuteReader(IDbConnectorCommand command, CancellationToken ct, IDbTransaction? transaction = null, int timeoutSeconds = -1);
    void ExecuteNonQuery(IDbConnectorCommand command, CancellationToken ct, IDbTransaction? transaction = null, int timeoutSeconds = -1);
}
