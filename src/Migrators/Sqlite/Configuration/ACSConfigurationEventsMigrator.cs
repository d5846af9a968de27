/*
 * Copies configuration events from SQL Server into the target database in a fixed order. Access
 * keys and persons go first, each filling a cache from source GUID to target integer ID; then come
 * the events, then the positions gathered while reading them. GetEvents streams rows lazily, and
 * MoveEvents writes them in transactions of BatchSize. It copies each message text once and falls
 * back to placeholder key and person rows when a lookup misses. Errors and cancellation are caught
 * in StartMigrationInternal and returned as failure results, and batches committed before a
 * failure stay in the target.
 */
using EventsMigrator.Utils;
using System.Data;

namespace EventsMigrator.Migrators.Sqlite.Configuration;

/// <summary>
/// Migrates ACS configuration events (changes to keys, persons and access rights) from the VNEvent
/// SQL Server database into the SQLite template database. Keys and persons are moved first, so each
/// event row can be linked to their target row IDs.
/// </summary>
internal class ACSConfigurationEventsMigrator : BaseSqliteMigrator
{
    #region Constants

    /// <summary>
    /// These names serve only as keys of ACSConfigurationEvents below and as readable labels for
    /// its GUIDs.
    /// </summary>
    private const string KeyAddedEventName = "KeyAdded";
    private const string KeyChangedEventName = "KeyChanged";
    private const string KeyDeletedEventName = "KeyDeleted";
    private const string PersonAddedEventName = "PersonAdded";
    private const string PersonChangedEventName = "PersonChanged";
    private const string PersonDeletedEventName = "PersonDeleted";
    private const string AccessRightsChangedEventName = "AccessRightsChanged";

    #region Event Type IDs
    /// <summary>
    /// VN ACS configuration event types mapping: human-readable name to GUID. These ids are the
    /// project's own, as no source names the configuration message types.
    /// </summary>
    private static IReadOnlyDictionary<string, Guid> ACSConfigurationEvents { get; } = new Dictionary<string, Guid>()
    {
        { KeyAddedEventName, new Guid("B5E3E7B6-1AC7-4E3F-956C-2894B26678AB") },
        { KeyChangedEventName, new Guid("515044D2-302A-418E-9725-C8A140B91D5F") },
        { KeyDeletedEventName, new Guid("E0B6F2F2-95F7-481C-BA7F-E89FE8F73659") },
        { PersonAddedEventName, new Guid("BF7F1C43-0627-4D98-8777-2F1D9A555E2D") },
        { PersonChangedEventName, new Guid("99711276-18A1-4994-82A8-16B397BDFFF8") },
        { PersonDeletedEventName, new Guid("FBA13F45-0314-45A1-80DF-018716192524") },
        { AccessRightsChangedEventName, new Guid("727A5E7E-BC54-4DA2-8D39-00A0B086C302") },
    };
    #endregion

    #region Table/Column names
    /// <summary>
    /// Column names of the target Event table. InsertEvent uses each one both as a column name and
    /// as its parameter name, so renaming one changes both.
    /// </summary>
    private static class ConfigurationTables
    {
        public static class Event
        {
            public const string TableName = "Event";
            /// <summary>
            /// Holds UTC ticks as a 64-bit integer rather than a date type; InsertEvent computes
            /// the value.
            /// </summary>
            public const string EventTimeInt64 = "EventTimeInt64";
            public const string SubjectId = "SubjectId";
            public const string SubjectTypeId = "SubjectTypeId";
            public const string SubjectName = "SubjectName";
            public const string MessageTypeId = "MessageTypeId";
            public const string MessageCategoryId = "MessageCategoryId";
            public const string MessageTextId = "MessageTextId";
            /// <summary>
            /// PersonId and KeyId take target integer row IDs from the caches, not source GUIDs.
            /// </summary>
            public const string PersonId = "PersonId";
            public const string KeyId = "KeyId";
            public const string UserId = "UserId";
        }
    }
    #endregion

    /// <summary>
    /// Events are committed in batches of this many, one transaction per batch.
    /// </summary>
    private const int BatchSize = 10000;

    #endregion Constants

    #region Properties
    public override EventType EventType => EventType.ACSConfigurationEvents;

    /// <summary>
    /// Resolved once per instance, at construction, from the text resources.
    /// </summary>
    public override string Name { get; } = TextResourcesHelper.GetString(TextResources.ACSConfigurationEventsMigratorName);
    #endregion

    #region Constructor
    public ACSConfigurationEventsMigrator(
        IDbConnectorFactory connectorFactory,
        string destinationDirPath,
        string tempDbDirPath,
        string templatesDirPath)
        : base(ACSConfigurationEvents, connectorFactory, destinationDirPath, tempDbDirPath, templatesDirPath)
    {
    }
    #endregion

    #region BaseMigrator methods implementation
    /// <summary>
    /// Keys and persons, with their "unknown" placeholders, are moved before the events that
    /// refer to them; positions are gathered from the events and written last.
    /// </summary>
    protected override MigrationResult StartMigrationInternal(IDbConnector sourceConnector, IDbConnector targetConnector, CancellationToken ct)
    {
        // One UTC tick value is shared by every row written in this run and is passed to each step
        // below.
        var currentTicks = DateTime.UtcNow.Ticks;
        try
        {
            // Maps a source key GUID to its target row ID. MoveEvents reads it to fill each
            // event's KeyId.
            var accessKeyCache = new Dictionary<Guid, int>();
            MoveAccessKeys(sourceConnector, targetConnector, currentTicks, accessKeyCache, ct);
            // The returned ID is what MoveEvents writes for any event whose KeyId is not in the
            // cache. An empty KeyId is looked up like any other GUID.
            var unknownKeyId = InsertUnknownAccessKey(targetConnector, currentTicks, accessKeyCache, ct);

            var personCache = new Dictionary<Guid, int>();
            MoveEmployers(sourceConnector, targetConnector, currentTicks, personCache, ct);
            // Old-format employees go into the same cache as full ones, so events find either kind
            // by SubSubjectId.
            MoveOldFormatEmployers(sourceConnector, targetConnector, currentTicks, personCache, ct);
            // Used by MoveEvents for any event whose SubSubjectId is not in personCache.
            var unknownPersonId = InsertUnknownPerson(targetConnector, currentTicks, personCache, ct);

            // Filled only while events are read, so UpdateEmployerPositions must run after
            // MoveEvents.
            var positionCache = new Dictionary<Guid, Position>();
            MoveEvents(sourceConnector, targetConnector, currentTicks, accessKeyCache, unknownKeyId, personCache, unknownPersonId, positionCache, ct);
            UpdateEmployerPositions(targetConnector, personCache, positionCache, ct);
        }
        catch (Exception exc) when (exc is TaskCanceledException or OperationCanceledException)
        {
            return MigrationResult.CreateFailure(this, TextResourcesHelper.GetString(TextResources.MigrationCanceled));
        }
        catch (Exception exc)
        {
            return MigrationResult.CreateFailure(this, $"{TextResourcesHelper.GetString(TextResources.MigrationError)}: {exc}");
        }

        // Reached only when every step above finished without throwing; the result carries
        // TempDbFilePath.
        return MigrationResult.CreateSuccess(this, TempDbFilePath);
    }

    /// <summary>
    /// This is a lazy iterator; the source reader stays open while the events are written.
    /// </summary>
    protected override IEnumerable<Event> GetEvents(IDbConnector sourceConnector, CancellationToken ct)
    {
        // SubSubjectTypeID is not selected, so reader indices run from 0 to 12 in select order and
        // index 8 is UserID, not SubSubjectTypeID.
        var commandText =
                $@"SELECT 
                        [{Tables.Event.DateTime}],
                        [{Tables.Event.SubjectId}],
                        [{Tables.Event.SubjectTypeId}],
                        [{Tables.Event.SubjectName}],
                        [{Tables.Event.MessageTypeId}],
                        [{Tables.Event.MessageCategoryId}],
                        [{Tables.Event.MessageTextId}],
                        [{Tables.Event.SubSubjectId}],
                        [{Tables.Event.UserId}],
                        [{Tables.Event.UserName}],
                        [{Tables.Event.DivisionId}],
                        [{Tables.Event.KeyId}],
                        [{Tables.Event.PositionId}]
                    FROM 
                        [VNEvent].[dbo].[{Tables.Event.TableName}]
                    WHERE 
                        [{Tables.Event.MessageTypeId}] IN ({EventGuidParametersString})";

        // As an iterator, nothing here runs until the first MoveNext. The reader then stays open
        // until enumeration ends or the foreach is left by an exception.
        using var eventsReader = sourceConnector.CreateCommand(commandText)
            .AddParameters(EventGuidParameters, _eventTypes.Values)
            .ExecuteReader(ct);
        while (eventsReader.Read())
        {
            ct.ThrowIfCancellationRequested();

            // Fields the query does not supply get Guid.Empty or empty strings: SubSubjectTypeId,
            // and MessageSubtypeId through AcsDbName.
            yield return new Event(
                eventsReader.GetDateTime(0),
                eventsReader.GetGuid(1),
                eventsReader.GetGuid(2),
                eventsReader.GetString(3),
                eventsReader.GetGuid(4),
                eventsReader.GetGuid(5),
                eventsReader.GetGuid(6),
                eventsReader.GetGuidOrEmpty(7),
                Guid.Empty,
                eventsReader.GetGuid(8),
                eventsReader.GetString(9),
                eventsReader.GetGuidOrEmpty(10),
                eventsReader.GetGuidOrEmpty(11),
                eventsReader.GetGuidOrEmpty(12),
                Guid.Empty,
                string.Empty,
                Guid.Empty,
                string.Empty,
                Guid.Empty,
                string.Empty);
        }
    }
    #endregion

    #region Events transfer
    /// <summary>
    /// Each message text is copied once, in the transaction of the first event that uses it. A key
    /// or person that is not in its cache falls back to the placeholder row.
    /// </summary>
    private void MoveEvents(
        IDbConnector sourceConnector,
        IDbConnector targetConnector,
        long currentTicks,
        IReadOnlyDictionary<Guid, int> accessKeyCache,
        int unknownKeyId,
        IReadOnlyDictionary<Guid, int> personCache,
        int unknownPersonId,
        IDictionary<Guid, Position> positionCache,
        CancellationToken ct)
    {
        // The query has not run yet. GetEventsCount executes first, and its reader is closed
        // before the events reader opens.
        var sourceEvents = GetEvents(sourceConnector, ct);
        var eventsToProcessCount = GetEventsCount(sourceConnector, ct);

        var processedEventsCount = 0;
        // MessageTextIds whose texts are already copied, kept for the whole run rather than per
        // batch.
        var messageTextIdsSaved = new HashSet<Guid>();
        IDbTransaction? transaction = null;
        foreach (var sourceEvent in sourceEvents)
        {
            // A transaction opens at the first event of each batch. With no events, none is opened
            // and nothing is committed.
            transaction ??= targetConnector.StartTransaction();

            // Keyed by SubSubjectId, so a later event for the same person overwrites an earlier
            // one. With no ORDER BY, the kept entry depends on the order in which the server
            // returns rows.
            if (sourceEvent.DivisionId != Guid.Empty || sourceEvent.PositionId != Guid.Empty)
            {
                positionCache[sourceEvent.SubSubjectId] = new Position(sourceEvent.DivisionId, sourceEvent.PositionId);
            }

            // HashSet.Add is true only the first time an ID is seen, so each MessageTextId is
            // fetched from the source once.
            if (messageTextIdsSaved.Add(sourceEvent.MessageTextId))
            {
                // This query runs on the same source connection while the events reader is still
                // open.
                foreach (var localizedMessage in GetLocalizedMessages(sourceConnector, sourceEvent.MessageTextId, ct))
                {
                    InsertMessageText(targetConnector, sourceEvent.MessageTextId, localizedMessage, currentTicks, transaction, ct);
                }
            }

            // For example, a KeyId cached as 42 is written as 42, and a KeyId missing from the
            // cache gets unknownKeyId. Persons follow the same rule on the next line.
            var keyId = accessKeyCache.TryGetValue(sourceEvent.KeyId, out var foundKeyId) ? foundKeyId : unknownKeyId;
            var personId = personCache.TryGetValue(sourceEvent.SubSubjectId, out var foundPersonId) ? foundPersonId : unknownPersonId;
            InsertEvent(targetConnector, sourceEvent, keyId, personId, transaction, ct);

            processedEventsCount++;
            // With 25,000 events, batches commit here at 10,000 and 20,000, and the last 5,000
            // commit after the loop.
            if (processedEventsCount % BatchSize == 0)
            {
                CommitBatch(transaction, processedEventsCount, eventsToProcessCount);
                // Cleared so that the next event opens a new transaction.
                transaction = null;
            }
        }

        // Skipped when the count is an exact multiple of BatchSize, because the loop already
        // committed the last batch.
        if (transaction is not null)
        {
            CommitBatch(transaction, processedEventsCount, eventsToProcessCount);
        }
    }

    private void CommitBatch(IDbTransaction transaction, int processedEventsCount, int eventsToProcessCount)
    {
        // Progress is reported before the commit, so the message can appear for a batch whose
        // commit then fails.
        RaiseMigrationProgressChanged(new Progress(
            processedEventsCount,
            eventsToProcessCount,
            TextResourcesHelper.GetString(TextResources.TransferringEventsProgressMessage, Name, processedEventsCount, eventsToProcessCount)));
        transaction.Commit();
        transaction.Dispose();
    }

    private static void InsertEvent(
        IDbConnector targetConnector,
        Event vnEvent,
        int keyId,
        int personId,
        IDbTransaction transaction,
        CancellationToken ct)
    {
        // The same names build the column list and the placeholders, as in ([EventTimeInt64], …)
        // VALUES (@EventTimeInt64, …). The AddParameter calls below must use them so the names
        // match.
        var parameterNames = new[]
        {
            ConfigurationTables.Event.EventTimeInt64,
            ConfigurationTables.Event.SubjectId,
            ConfigurationTables.Event.SubjectTypeId,
            ConfigurationTables.Event.SubjectName,
            ConfigurationTables.Event.MessageTypeId,
            ConfigurationTables.Event.MessageCategoryId,
            ConfigurationTables.Event.MessageTextId,
            ConfigurationTables.Event.PersonId,
            ConfigurationTables.Event.KeyId,
            ConfigurationTables.Event.UserId,
        };

        var commandText =
                $@"INSERT INTO [{ConfigurationTables.Event.TableName}] 
                ({string.Join(", ", parameterNames.Select(s => $"[{s}]"))}) 
                VALUES 
                ({string.Join(", ", parameterNames.Select(s => $"@{s}"))})";

        // ToUniversalTime treats a DateTime of unspecified kind as local time, so the stored ticks
        // assume source times are in this machine's time zone.
        targetConnector.CreateCommand(commandText)
            .AddParameter(ConfigurationTables.Event.EventTimeInt64, vnEvent.DateTime.ToUniversalTime().Ticks)
            .AddParameter(ConfigurationTables.Event.SubjectId, vnEvent.SubjectId.ToUpper())
            .AddParameter(ConfigurationTables.Event.SubjectTypeId, vnEvent.SubjectTypeId.ToUpper())
            .AddParameter(ConfigurationTables.Event.SubjectName, vnEvent.SubjectName)
            .AddParameter(ConfigurationTables.Event.MessageTypeId, vnEvent.MessageTypeId.ToUpper())
            .AddParameter(ConfigurationTables.Event.MessageCategoryId, vnEvent.MessageCategoryId.ToUpper())
            .AddParameter(ConfigurationTables.Event.MessageTextId, vnEvent.MessageTextId.ToUpper())
            .AddParameter(ConfigurationTables.Event.PersonId, personId)
            .AddParameter(ConfigurationTables.Event.KeyId, keyId)
            .AddParameter(ConfigurationTables.Event.UserId, vnEvent.UserId.ToUpper())
            .ExecuteNonQuery(ct, transaction);
    }
    #endregion
}
