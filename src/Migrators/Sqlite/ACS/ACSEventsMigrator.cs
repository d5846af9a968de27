/*
 * Migrates access-control events from the SQL Server VNEvent event table into the base migrator's
 * SQLite database, whose file path is returned on success. StartMigrationInternal first writes
 * setup rows: a database-info row, access keys, employers, and fallback key, person and car rows.
 * It then streams events through MoveEvents and finally updates employer positions from what the
 * events carried. Source key and person GUIDs are mapped to target integer IDs through
 * dictionaries shared between these steps. Events are inserted in transactions of 10,000 with a
 * progress report at each commit, and cancellation or any exception becomes a failure result.
 */
using EventsMigrator.Localization;
using EventsMigrator.Utils;
using System.Data;
using System.Globalization;

namespace EventsMigrator.Migrators.Sqlite.ACS;

internal class ACSEventsMigrator : BaseSqliteMigrator
{
    #region Constants

    /// <summary>
    /// These names are the keys of the ACSEvents map handed to the base constructor;
    /// GetAlcotestersValue also looks up the first two in _eventTypes to limit breathalyzer parsing
    /// to those event types.
    /// </summary>
    private const string GrantedPassageAccessEventName = "GrantedPassageAccess";
    private const string DeniedPassageAccessEventName = "DeniedPassageAccess";
    private const string SuccessfulAccessConfirmationEventName = "SuccessfulAccessConfirmation";
    private const string CrossingPointPassageInEventName = "CrossingPointPassageIn";
    private const string CrossingPointPassageOutEventName = "CrossingPointPassageOut";
    private const string CrossingPointUnknownCarEventName = "CrossingPointUnknownCar";
    private const string CrossingPointIdentificationErrorEventName = "CrossingPointIdentificationError";
    private const string CrossingPointPassageByEmergencyEventName = "CrossingPointPassageByEmergency";
    private const string CrossingPointPassageByEmergencyInEventName = "CrossingPointPassageByEmergencyIn";
    private const string CrossingPointPassageByEmergencyOutEventName = "CrossingPointPassageByEmergencyOut";
    private const string CrossingPointPassageEventName = "CrossingPointPassage";
    private const string AwaitMultiAccessEventName = "AwaitMultiAccess";
    private const string UnknownCodeEventName = "UnknownCode";
    private const string PassByEmergencyEventName = "PassByEmergency";
    private const string KeySpoofingEventName = "KeySpoofing";

    private const string EnterEventName = "Enter";
    private const string ExitEventName = "Exit";
    private const string DeniedAccessByUnknownFaceEventName = "DeniedAccessByUnknownFace";

    private const string UnknownKeyEventName = "UnknownKey";
    private const string PassageEventName = "Passage";
    private const string RefusedPassEventName = "RefusedPass";

    #region Event Type IDs
    /// <summary>
    /// VN ACS event types mapping: human-readable name to GUID
    /// </summary>
    private static IReadOnlyDictionary<string, Guid> ACSEvents { get; } = new Dictionary<string, Guid>()
    {
        { SuccessfulAccessConfirmationEventName, new Guid("7031A477-F047-4177-BA27-256216470A8E") },
        { CrossingPointPassageInEventName, new Guid("84412FA4-8FCD-4314-B0DB-54EB92CD38B6") },
        { CrossingPointPassageOutEventName, new Guid("2F0B409B-82BC-47E1-8F13-B3AD636930FD") },
        { CrossingPointUnknownCarEventName, new Guid("408F9D10-9D45-4031-809E-BFBC471E0437") },
        { CrossingPointIdentificationErrorEventName, new Guid("DBB8860B-0DF8-4DD1-8CBE-0AD949CFDB57") },
        { CrossingPointPassageByEmergencyEventName, new Guid("58DDD2F2-A5C1-4C03-ACCA-3D343A6987EE") },
        { CrossingPointPassageByEmergencyInEventName, new Guid("7ADC2C35-A95B-46CE-B0DC-2119F7738956") },
        { CrossingPointPassageByEmergencyOutEventName, new Guid("F54A8107-91B9-4B10-BE74-57E4778F04A3") },
        { CrossingPointPassageEventName, new Guid("E5D0F767-02D4-455C-A5B9-4BAD112C861A") },
        { AwaitMultiAccessEventName, new Guid("BC203822-3DA5-4675-87BC-02509B51FFC6") },
        { UnknownCodeEventName, new Guid("AE9679BF-E383-42E8-BFC7-040BC28893F7") },
        { PassByEmergencyEventName, new Guid("93E3F4AA-11BE-49CB-84F2-288C4FFEB146") },
        { KeySpoofingEventName, new Guid("DCAA71E6-52D1-4B12-8C9D-4F7A7AD9219C") },
        { GrantedPassageAccessEventName, new Guid("E707B000-9014-4C32-8C1D-51757C2B632E") },
        { DeniedPassageAccessEventName, new Guid("AA6FBDBC-5842-44F9-8FE4-8AF72006E24B") },
        { EnterEventName, new Guid("6E456ED3-BDEE-43F6-92A0-B35B6A4D916D") },
        { ExitEventName, new Guid("EB73CE88-98BF-47FB-8243-E4B0EAE96152") },
        { DeniedAccessByUnknownFaceEventName, new Guid("8E2763DA-78CE-4927-9881-C27DAAB2101F") },
        { UnknownKeyEventName, new Guid("B441720A-3F69-4903-87DC-C70174A27633") },
        { PassageEventName, new Guid("3F3000CD-5F9B-44BF-B085-CA678CD2DE9B") },
        { RefusedPassEventName, new Guid("15736B77-1DB6-4BA2-A26C-D6908596D243") },
    };
    #endregion

    #region Table/Column names
    /// <summary>
    /// Table and column names of the SQLite target schema, used to build the SQL text sent to the
    /// target connector; the SQL Server source query takes its names from Tables instead.
    /// </summary>
    private static class ACSTables
    {
        public static class AcsDbInfo
        {
            /// <summary>
            /// Receives one row per run from InsertAcsDbInfo, and that row's integer ID is written
            /// on every migrated event.
            /// </summary>
            public const string TableName = "AcsDbInfo";
            public const string AcsDbId = "AcsDbId";
            public const string AcsDbName = "AcsDbName";
            public const string LastUsageInt64 = "LastUsageInt64";
            public const string Hash = "Hash";
        }
        public static class Car
        {
            /// <summary>
            /// A row whose Number is NULL or empty serves as the car for every migrated event; see
            /// GetOrInsertUnknownCar.
            /// </summary>
            public const string TableName = "Car";
            public const string Number = "Number";
            public const string CarId = "CarId";
            public const string LastUsageInt64 = "LastUsageInt64";
            public const string Hash = "Hash";
        }
        public static class Event
        {
            public const string TableName = "Event";
            public const string EventTimeInt64 = "EventTimeInt64";
            public const string SubjectId = "SubjectId";
            public const string SubjectTypeId = "SubjectTypeId";
            public const string SubjectName = "SubjectName";
            public const string MessageTypeId = "MessageTypeId";
            public const string MessageSubtypeId = "MessageSubtypeId";
            public const string MessageCategoryId = "MessageCategoryId";
            public const string MessageTextId = "MessageTextId";
            public const string PersonId = "PersonId";
            public const string KeyId = "KeyId";
            public const string CarId = "CarId";
            public const string UserId = "UserId";
            public const string AcsDbInfoId = "AcsDbInfoId";
            /// <summary>
            /// Written only when a breathalyzer value was parsed for the event; otherwise the
            /// column is left out of the INSERT entirely.
            /// </summary>
            public const string BreathalyzerFactor = "BreathalyzerFactor";
        }
    }
    #endregion

    #endregion Constants

    #region Properties
    public override EventType EventType => Migrators.Sqlite.EventType.ACSEvents;

    /// <summary>
    /// Resolved once per instance and shown in the progress messages of MoveEvents.
    /// </summary>
    public override string Name { get; } = TextResourcesHelper.GetString(TextResources.ACSEventsMigratorName);
    #endregion

    #region Constructor
    /// <summary>
    /// Passes ACSEvents to the base constructor as this migrator's name-to-GUID event type map,
    /// together with the connector factory and the three directory paths.
    /// </summary>
    public ACSEventsMigrator(
        IDbConnectorFactory connectorFactory, 
        string destinationDirPath, 
        string tempDbDirPath,
        string templatesDirPath)
        : base(
            ACSEvents,
            connectorFactory, 
            destinationDirPath, 
            tempDbDirPath,
            templatesDirPath)
    {
    }
    #endregion

    #region BaseMigrator methods implementation
    /// <summary>
    /// The order matters. The info row, keys and persons must exist before events because every
    /// event row refers to their integer IDs, and the unknown key, person and car IDs are the
    /// fallbacks for unmatched events. UpdateEmployerPositions runs last because positionCache is
    /// only filled while events are moved.
    /// </summary>
    protected override MigrationResult StartMigrationInternal(IDbConnector sourceConnector, IDbConnector targetConnector, CancellationToken ct)
    {
        // Taken once so that every helper writes the same tick value as its current time.
        var currentTicks = DateTime.UtcNow.Ticks;
        try
        {
            // Kept as the AcsDbInfoId written on every event row.
            var acsDbInfoId = InsertAcsDbInfo(targetConnector, currentTicks, ct);

            // Shared with MoveEvents, which reads it to turn a source key GUID into a target
            // integer ID.
            var accessKeyCache = new Dictionary<Guid, int>();
            MoveAccessKeys(sourceConnector, targetConnector, currentTicks, accessKeyCache, ct);
            // Inserted after MoveAccessKeys; its ID becomes the KeyId of events whose key GUID is
            // not in the cache.
            var unknownKeyId = InsertUnknownAccessKey(targetConnector, currentTicks, accessKeyCache, ct);

            // Filled by both employer steps and read by MoveEvents to map a SubSubjectId GUID to a
            // PersonId.
            var personCache = new Dictionary<Guid, int>();
            MoveEmployers(sourceConnector, targetConnector, currentTicks, personCache, ct);
            MoveOldFormatEmployers(sourceConnector, targetConnector, currentTicks, personCache, ct);
            // Its ID becomes the PersonId of events whose SubSubjectId is not in personCache.
            var unknownPersonId = InsertUnknownPerson(targetConnector, currentTicks, personCache, ct);
            // Reuses an existing car row with no Number when one exists, so repeated runs do not
            // add more such rows.
            var unknownCarId = GetOrInsertUnknownCar(targetConnector, currentTicks, ct);

            // Filled by MoveEvents with the last non-empty division and position seen per
            // SubSubjectId.
            var positionCache = new Dictionary<Guid, Position>();
            MoveEvents(
                sourceConnector,
                targetConnector,
                currentTicks,
                accessKeyCache,
                unknownKeyId,
                personCache,
                unknownPersonId,
                positionCache,
                unknownCarId,
                acsDbInfoId,
                ct);
            // Applies the positions gathered from the events to the persons in personCache, after
            // every event batch has committed.
            UpdateEmployerPositions(targetConnector, personCache, positionCache, ct);
        }
        catch (Exception exc) when (exc is TaskCanceledException or OperationCanceledException)
        {
            return MigrationResult.CreateFailure(this, TextResourcesHelper.GetString(TextResources.MigrationCanceled));
        }
        catch (Exception exc)
        {
            // The full exception text, stack included, is appended to the localized error message.
            return MigrationResult.CreateFailure(this, $"{TextResourcesHelper.GetString(TextResources.MigrationError)}: {exc}");
        }

        // TempDbFilePath is the base migrator's SQLite file path, reported as the result's output.
        return MigrationResult.CreateSuccess(this, TempDbFilePath);
    }

    /// <summary>
    /// Runs lazily: because of yield, the query executes only when the caller starts enumerating,
    /// and the reader stays open on the source connection until enumeration ends or is abandoned.
    /// Rows are filtered to the message type GUIDs in _eventTypes.
    /// </summary>
    protected override IEnumerable<Event> GetEvents(IDbConnector sourceConnector, CancellationToken ct)
    {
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
                        [{Tables.Event.SubSubjectTypeId}],
                        [{Tables.Event.UserId}],
                        [{Tables.Event.UserName}],
                        [{Tables.Event.DivisionId}],
                        [{Tables.Event.KeyId}],
                        [{Tables.Event.PositionId}]
                    FROM 
                        [VNEvent].[dbo].[{Tables.Event.TableName}]
                    WHERE 
                        [{Tables.Event.MessageTypeId}] IN ({EventGuidParametersString})";

        // AddParameters pairs the parameter names in EventGuidParameters with the GUIDs of
        // _eventTypes in order, matching the placeholders in EventGuidParametersString.
        var sourceCommand = sourceConnector.CreateCommand(commandText).AddParameters(EventGuidParameters, _eventTypes.Values);
        // Inside an iterator, this using disposes the reader when the consumer's foreach finishes
        // or exits early.
        using var eventsReader = sourceCommand.ExecuteReader(ct);

        while (eventsReader.Read())
        {
            // Checked per row, so a cancel stops the stream within one event.
            ct.ThrowIfCancellationRequested();

            // Indices follow the SELECT column order above; changing one requires changing the
            // other.
            var dateTime = eventsReader.GetDateTime(0);
            var subjectId = eventsReader.GetGuid(1);
            var subjectTypeId = eventsReader.GetGuid(2);
            var subjectName = eventsReader.GetString(3);
            var messageTypeId = eventsReader.GetGuid(4);
            var messageCategoryId = eventsReader.GetGuid(5);
            var messageTextId = eventsReader.GetGuid(6);
            // Only columns 7, 8, 11, 12 and 13 are read as nullable and fall back to Guid.Empty.
            // The other columns are read without a null fallback.
            var subSubjectId = eventsReader.GetGuidOrEmpty(7);
            var subSubjectTypeId = eventsReader.GetGuidOrEmpty(8);
            var userId = eventsReader.GetGuid(9);
            var userName = eventsReader.GetString(10);
            var divisionId = eventsReader.GetGuidOrEmpty(11);
            var keyId = eventsReader.GetGuidOrEmpty(12);
            var positionId = eventsReader.GetGuidOrEmpty(13);

            // Source rows carry none of these fields, so they get empty defaults; InsertEvent
            // writes Guid.Empty for the subtype and takes the car and info IDs from its own
            // arguments instead.
            var messageSubtypeId = Guid.Empty;
            var messageText = string.Empty;
            var vnCarId = Guid.Empty;
            var vnCarNumber = string.Empty;
            var acsDbInfoId = Guid.Empty;
            var acsDbName = string.Empty;
            yield return new Event(
                    dateTime,
                    subjectId,
                    subjectTypeId,
                    subjectName,
                    messageTypeId,
                    messageCategoryId,
                    messageTextId,
                    subSubjectId,
                    subSubjectTypeId,
                    userId,
                    userName,
                    divisionId,
                    keyId,
                    positionId,
                    messageSubtypeId,
                    messageText,
                    vnCarId,
                    vnCarNumber,
                    acsDbInfoId,
                    acsDbName);
        }
    }

    /// <summary>
    /// Streams every source event into the target Event table. Each event's key and person are
    /// resolved through the caches with unknown-row fallbacks, and message texts are stored once
    /// per text ID. A breathalyzer value is attached where one is found. Inserts are grouped into
    /// transactions of 10,000 events.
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
        int unknownCarId,
        int acsDbInfoId,
        CancellationToken ct)
    {
        // No query runs here yet; the source reader opens on the first iteration of the foreach
        // below.
        var sourceEvents = GetEvents(sourceConnector, ct);
        // The total used as the denominator of each progress report.
        var eventsToProcessCount = GetEventsCount(sourceConnector, ct);

        var processedEventsCount = 0;
        // Holds the message text IDs whose localized texts are already fetched and inserted, so
        // each text ID is handled once however many events share it.
        var messageTextIdsSaved = new HashSet<Guid>();
        // The English text of each message text ID, kept so that every event sharing it gets its
        // breathalyzer value.
        var englishMessageTexts = new Dictionary<Guid, string>();
        // Null between batches: a transaction opens on the first event of each batch, so none is
        // left open when the event count is an exact multiple of 10,000.
        IDbTransaction? transaction = null;
        foreach (var sourceEvent in sourceEvents)
        {
            if (transaction is null)
            {
                transaction = targetConnector.StartTransaction();
            }

            // Keyed by SubSubjectId, the same GUID used for the person lookup; a later event for
            // the same person overwrites an earlier one, so the last in reading order wins.
            if (sourceEvent.DivisionId != Guid.Empty || sourceEvent.PositionId != Guid.Empty)
            {
                positionCache[sourceEvent.SubSubjectId] = new Position(sourceEvent.DivisionId, sourceEvent.PositionId);
            }

            AlcotestersValue? alcotestersValue = null;

            // The breathalyzer value is parsed only from the English text. The texts are read on
            // the first event that carries this message text ID, and the English one is kept for
            // the later events with the same text ID.
            if (!messageTextIdsSaved.Contains(sourceEvent.MessageTextId))
            {
                // The texts are inserted inside the current batch transaction, so they commit
                // together with the event that first referenced them.
                var localizedMessages = GetLocalizedMessages(sourceConnector, sourceEvent.MessageTextId, ct);
                foreach (var localizedMessage in localizedMessages)
                {
                    // Only the exact locale string "en" is kept; every other locale is still
                    // inserted.
                    if (localizedMessage.Locale == "en")
                    {
                        englishMessageTexts[sourceEvent.MessageTextId] = localizedMessage.Text;
                    }
                    InsertMessageText(targetConnector, sourceEvent.MessageTextId, localizedMessage, currentTicks, transaction, ct);
                }
                // Marked even when no English text was found, so such IDs are not fetched again,
                // and TryGetValue below misses and leaves the value null.
                messageTextIdsSaved.Add(sourceEvent.MessageTextId);
            }

            if (englishMessageTexts.TryGetValue(sourceEvent.MessageTextId, out var englishMessageText))
            {
                alcotestersValue = GetAlcotestersValue(sourceEvent.MessageTypeId, englishMessageText);
            }

            // A key GUID missing from the cache, including Guid.Empty from a NULL column unless
            // the cache holds it, falls back to unknownKeyId.
            if (!accessKeyCache.TryGetValue(sourceEvent.KeyId, out var keyId))
            {
                keyId = unknownKeyId;
            }

            // Same fallback for persons: an unmapped SubSubjectId gets unknownPersonId.
            if (!personCache.TryGetValue(sourceEvent.SubSubjectId, out var personId))
            {
                personId = unknownPersonId;
            }

            // Every event gets the same car ID, since source events carry no car.
            InsertEvent(
                targetConnector, 
                sourceEvent, 
                keyId, 
                personId, 
                unknownCarId, 
                acsDbInfoId, 
                alcotestersValue,
                transaction, 
                ct);

            // For example, with 25,000 events, reports and commits happen at 10,000 and 20,000
            // here, and the remaining 5,000 commit in the block after the loop with a report of
            // 25,000.
            processedEventsCount++;
            if (processedEventsCount % 10000 == 0)
            {
                RaiseMigrationProgressChanged(
                    new Progress(
                        processedEventsCount,
                        eventsToProcessCount,
                        TextResourcesHelper.GetString(
                            TextResources.TransferringEventsProgressMessage,
                            Name, 
                            processedEventsCount, 
                            eventsToProcessCount)));
                // Committing, disposing and clearing in this order closes the batch and makes the
                // next event open a fresh transaction.
                transaction.Commit();
                transaction.Dispose();
                transaction = null;
            }
        }

        // Flushes the last partial batch; skipped when there were no events or the count was an
        // exact multiple of 10,000.
        if (transaction is not null)
        {
            RaiseMigrationProgressChanged(
                new Progress(
                    processedEventsCount, 
                    eventsToProcessCount, 
                    TextResourcesHelper.GetString(
                        TextResources.TransferringEventsProgressMessage, 
                        Name, 
                        processedEventsCount, 
                        eventsToProcessCount)));
            transaction.Commit();
            transaction.Dispose();
        }
    }

    private static void InsertEvent(
        IDbConnector targetConnector,
        Event vnEvent,
        int keyId,
        int personId,
        int carId,
        int acsDbInfoId,
        AlcotestersValue? alcotestersValue,
        IDbTransaction transaction,
        CancellationToken ct)
    {
        var parameterNames = new List<string>()
        {
            ACSTables.Event.EventTimeInt64,
            ACSTables.Event.SubjectId,
            ACSTables.Event.SubjectTypeId,
            ACSTables.Event.SubjectName,
            ACSTables.Event.MessageTypeId,
            ACSTables.Event.MessageSubtypeId,
            ACSTables.Event.MessageCategoryId,
            ACSTables.Event.MessageTextId,
            ACSTables.Event.PersonId,
            ACSTables.Event.KeyId,
            ACSTables.Event.CarId,
            ACSTables.Event.UserId,
            ACSTables.Event.AcsDbInfoId,
        };

        if (alcotestersValue is not null)
        {
            parameterNames.Add(ACSTables.Event.BreathalyzerFactor);
        }

        // Both sequences come from the same list, so their order matches when joined into the
        // column and VALUES lists.
        var columns = parameterNames.Select(s => $"[{s}]");
        var parameters = parameterNames.Select(s => $"@{s}");

        var commandText =
                $@"INSERT INTO [{ACSTables.Event.TableName}] 
                ({string.Join(", ", columns)}) 
                VALUES 
                ({string.Join(", ", parameters)})";
        // ToUniversalTime treats a DateTime of Unspecified kind as local time, so the stored ticks
        // assume the source times are in this machine's time zone. GUIDs pass through the ToUpper
        // extension before binding.
        var sqliteCommand =
                targetConnector.CreateCommand(commandText)
                .AddParameter(ACSTables.Event.EventTimeInt64, vnEvent.DateTime.ToUniversalTime().Ticks)
                .AddParameter(ACSTables.Event.SubjectId, vnEvent.SubjectId.ToUpper())
                .AddParameter(ACSTables.Event.SubjectTypeId, vnEvent.SubjectTypeId.ToUpper())
                .AddParameter(ACSTables.Event.SubjectName, vnEvent.SubjectName)
                .AddParameter(ACSTables.Event.MessageTypeId, vnEvent.MessageTypeId.ToUpper())
                .AddParameter(ACSTables.Event.MessageSubtypeId, Guid.Empty.ToUpper())
                .AddParameter(ACSTables.Event.MessageCategoryId, vnEvent.MessageCategoryId.ToUpper())
                .AddParameter(ACSTables.Event.MessageTextId, vnEvent.MessageTextId.ToUpper())
                .AddParameter(ACSTables.Event.PersonId, personId)
                .AddParameter(ACSTables.Event.KeyId, keyId)
                .AddParameter(ACSTables.Event.CarId, carId)
                .AddParameter(ACSTables.Event.UserId, vnEvent.UserId.ToUpper())
                .AddParameter(ACSTables.Event.AcsDbInfoId, acsDbInfoId);

        if (alcotestersValue is not null)
        {
            sqliteCommand.AddParameter(ACSTables.Event.BreathalyzerFactor, alcotestersValue.Promille);
        }
        sqliteCommand.ExecuteNonQuery(ct, transaction);
    }

    /// <summary>
    /// Reads the number between the first '(' and the first ')' in the English text. For example,
    /// "Access granted (0.25)" has '(' at 15, so the start is 16 and ')' is at 20; the slice 16..20
    /// is "0.25", which parses to 0.25. With no ')' the close index is -1, and in "a)b(c" the start
    /// 4 lies past the close 1, so both return null.
    /// </summary>
    private AlcotestersValue? GetAlcotestersValue(Guid eventMessageTypeId, string messageText)
    {
        const char AlcotestersValueOpenChar = '(';
        const char AlcotestersValueCloseChar = ')';

        var grantedPassageAccessTypeId = _eventTypes[GrantedPassageAccessEventName];
        var deniedPassageAccessTypeId = _eventTypes[DeniedPassageAccessEventName];

        // Only granted and denied passage events can carry a breathalyzer value; every other type
        // returns null.
        if (eventMessageTypeId != grantedPassageAccessTypeId && eventMessageTypeId != deniedPassageAccessTypeId)
        {
            return null;
        }

        if(string.IsNullOrWhiteSpace(messageText))
        {
            return null;
        }

        var alcotestersValueOpenIndex = messageText.IndexOf(AlcotestersValueOpenChar) + 1;
        var alcotestersValueCloseIndex = messageText.IndexOf(AlcotestersValueCloseChar);

        if (alcotestersValueOpenIndex < 0 || alcotestersValueOpenIndex >= alcotestersValueCloseIndex)
        {
            return null;
        }

        var alcotestersValueString = messageText[alcotestersValueOpenIndex..alcotestersValueCloseIndex];
        // InvariantCulture makes '.' the decimal separator regardless of the machine's locale.
        if (!double.TryParse(alcotestersValueString, NumberStyles.Any, CultureInfo.InvariantCulture, out var alcotestersValueFactor))
        {
            return null;
        }

        return new AlcotestersValue(alcotestersValueFactor);
    }
    #endregion

    #region Existing VN database updates methods
    /// <summary>
    /// Wraps the parsed value; a null instance means no value, and InsertEvent then omits the
    /// BreathalyzerFactor column.
    /// </summary>
    private record AlcotestersValue(double Promille);

    /// <summary>
    /// Returns the ID of a car row whose Number is NULL or empty. When none exists, it inserts one
    /// with an empty GUID as CarId and Hash and then reads the ID back with the same query, since
    /// the insert does not return it. These statements run outside any transaction.
    /// </summary>
    private static int GetOrInsertUnknownCar(IDbConnector targetConnector, long currentTicks, CancellationToken ct)
    {
        using (var carReader =
            targetConnector.CreateCommand(
                $@"SELECT [ID] 
                    FROM [{ACSTables.Car.TableName}] 
                WHERE 
                    ([{ACSTables.Car.Number}] IS NULL) 
                    OR 
                    ([{ACSTables.Car.Number}] = '')").ExecuteReader(ct))
        {
            // Only the first matching row is used; with no ORDER BY, which one is returned among
            // several is not defined.
            if (carReader.Read())
            {
                return carReader.GetInt32(0);
            }
        }

        // Number is left out of the column list so the new row matches the NULL-or-empty test of
        // the query that follows.
        targetConnector.CreateCommand(
            $@"INSERT INTO [{ACSTables.Car.TableName}] 
                (
                    [{ACSTables.Car.CarId}],
                    [{ACSTables.Car.LastUsageInt64}],
                    [{ACSTables.Car.Hash}]
                ) 
                VALUES 
                (
                    @{ACSTables.Car.CarId},
                    @{ACSTables.Car.LastUsageInt64},
                    @{ACSTables.Car.Hash}
                )")
        .AddParameter(ACSTables.Car.CarId, Guid.Empty.ToUpper())
        .AddParameter(ACSTables.Car.LastUsageInt64, currentTicks)
        .AddParameter(ACSTables.Car.Hash, Guid.Empty.ToUpper())
        .ExecuteNonQuery(ct);

        using (var carReader =
            targetConnector.CreateCommand(
                $@"SELECT [ID] 
                    FROM [{ACSTables.Car.TableName}] 
                WHERE 
                    ([{ACSTables.Car.Number}] IS NULL) 
                    OR 
                    ([{ACSTables.Car.Number}] = '')").ExecuteReader(ct))
        {
            if (!carReader.Read())
            {
                // Reached only when the row just inserted cannot be found by the same filter.
                throw new NotSupportedException("Unexpected empty output");
            }

            return carReader.GetInt32(0);
        }
    }

    /// <summary>
    /// Inserts the info row with a fixed ID, name and hash, so every run writes the same values
    /// apart from LastUsageInt64. Its integer ID is then found by that fixed ID.
    /// </summary>
    private static int InsertAcsDbInfo(IDbConnector targetConnector, long currentTicks, CancellationToken ct)
    {
        const string acsDbId = "AC202422-3DA5-4675-87EC-15509B51FFA2";
        const string acsDbName = "MigratedDb";
        const string acsDbHash = "3C8BC123FCCA582BAA5575636117BAD4";

        targetConnector.CreateCommand(
            $@"INSERT INTO [{ACSTables.AcsDbInfo.TableName}] 
                (
                    [{ACSTables.AcsDbInfo.AcsDbId}],
                    [{ACSTables.AcsDbInfo.AcsDbName}],
                    [{ACSTables.AcsDbInfo.LastUsageInt64}],
                    [{ACSTables.AcsDbInfo.Hash}]
                ) 
                VALUES 
                (
                    @{ACSTables.AcsDbInfo.AcsDbId},
                    @{ACSTables.AcsDbInfo.AcsDbName},
                    @{ACSTables.AcsDbInfo.LastUsageInt64},
                    @{ACSTables.AcsDbInfo.Hash}
                )")
        .AddParameter(ACSTables.AcsDbInfo.AcsDbId, acsDbId)
        .AddParameter(ACSTables.AcsDbInfo.AcsDbName, acsDbName)
        .AddParameter(ACSTables.AcsDbInfo.LastUsageInt64, currentTicks)
        .AddParameter(ACSTables.AcsDbInfo.Hash, acsDbHash)
        .ExecuteNonQuery(ct);

        // The integer ID is read back through the fixed AcsDbId rather than returned by the
        // insert.
        return GetIdByGuid(targetConnector, ACSTables.AcsDbInfo.TableName, ACSTables.AcsDbInfo.AcsDbId, acsDbId, ct);
    }
    #endregion
}
