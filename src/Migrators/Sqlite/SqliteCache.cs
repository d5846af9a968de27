/*
 * Holds one materialized query result per element type, so a source list loaded once is reused on
 * later calls instead of being read again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EventsMigrator.Migrators.Sqlite;

internal class SqliteCache
{
    private readonly Dictionary<Type, IList?> _caches = new();

    public IReadOnlyList<T>? GetCached<T>()
    {
        if (_caches.TryGetValue(typeof(T), out var caches))
        {
            return (IReadOnlyList<T>?)caches!;
        }

        return null;
    }
    
    public IReadOnlyList<T>? GetCachedOrQuery<T>(
        Func<IDbConnector, CancellationToken, IEnumerable<T>> queryDbCallback,
        IDbConnector dbConnector,
        CancellationToken ct)
    {
        var value = GetCached<T>();
        if (value is not null)
        {
            return value;
        }
        
        // ToList runs the lazy query to the end, closing its reader before the list is stored;
        // stored results stay for the life of the instance.
        value = queryDbCallback(dbConnector, ct).ToList();
        _caches[typeof(T)] = (IList)value;
        return value;
    }
}
