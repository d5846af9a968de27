/*
 * Copies archive replay, export and delete events from the source database into a temporary target
 * database, along with the localized message texts they reference. StartMigrationInternal takes
 * one UTC tick value and calls MoveEvents, turning cancellation and other exceptions into failure
 * results. MoveEvents streams rows from the lazy GetEvents query. It copies each distinct message
 * text once, writes each event through InsertEvent and commits every 500 events. The event type
 * ids that filter the query come from the base class, which receives the ArchiveEvents map through
 * the constructor.
 */
using EventsMigrator.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static EventsMigrator.Migrators.Sqlite.BaseMigrator;

namespace EventsMigrator.Migrators.Sqlite.Archive
{
    /// <summary>
    /// Класс миграции архивных событий
    /// </summary>
    internal class ArchiveEventsMigrator : BaseSqliteMigrator
    {
        /// <summary>
        /// Имена таблицы событий и её столбцов
        /// </summary>
        private static class ArchiveTables
        {
            /// <summary>
            /// Each constant is used both as a target column name and, after an @ prefix, as its
            /// parameter name in InsertEvent, so renaming one changes both.
            /// </summary>
            public static class Event
            {
                public const string TableName = "Event";

                /// <summary>
                /// Holds the event time as the Int64 Ticks of its UTC conversion rather than as a
                /// date value.
                /// </summary>
                public const string EventTimeInt64 = "EventTimeInt64";
                public const string SubjectId = "SubjectId";
                public const string SubjectTypeId = "SubjectTypeId";
                public const string SubjectName = "SubjectName";
                public const string MessageTypeId = "MessageTypeId";
                public const string MessageCategoryId = "MessageCategoryId";
                public const string MessageTextId = "MessageTextId";
            }
        }

        /// <summary>
        /// Названия событий, с которыми идёт работа
        /// </summary>
        const string ArchiveReplayFragmentEventName = "ArchiveReplayFragment";
        /// <summary>
        /// These names serve only as keys of ArchiveEvents; the GUID values are what identify the
        /// event types.
        /// </summary>
        const string ArchiveReplaySingleFrameEventName = "ArchiveReplaySingleFrame";
        const string ArchiveReplayFragmentWithRewindEventName = "ArchiveReplayFragmentWithRewind";
        const string ArchiveExportFragmentEventName = "ArchiveExportFragment";
        const string ArchiveDeleteFragmentEventName = "ArchiveDeleteFragment";

        /// <summary>
        /// События, с которыми идёт работа
        /// </summary>
        private static IReadOnlyDictionary<string, Guid> ArchiveEvents { get; } =
            new Dictionary<string, Guid>
            {
                { ArchiveReplayFragmentEventName, new Guid("ADF6E0C7-AB5C-4F55-9FB9-71B3678940C2") },
                { ArchiveReplaySingleFrameEventName, new Guid("8BE06659-F427-4C22-A590-91B3E432F05D") },
                { ArchiveReplayFragmentWithRewindEventName, new Guid("87E1358D-D9BC-4C96-88C1-E7F861136BC4") },
                { ArchiveExportFragmentEventName, new Guid("30476560-EBEB-47F8-8E95-3153740BFD8E") },
                { ArchiveDeleteFragmentEventName, new Guid("B669E4B2-EF06-46E0-8530-B3ED021BA660") }
            };

        /// <summary>
        /// Имя
        /// </summary>
        public override string Name =>
            TextResourcesHelper.GetString(TextResources.ArchiveEventsMigratorName);

        /// <summary>
        /// Тип линии событий
        /// </summary>
        public override EventType EventType => EventType.PlayerEvents;

        /// <summary>
        /// Player events are kept in the PrinoNix database.
        /// </summary>
        protected override string SourceDbName => "PrinoNix";

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="connectorFactory">IDbConnectorFactory</param>
        /// <param name="destinationDirPath">Директория для сохраняемых файлов базы данных</param>
        /// <param name="tempDbDirPath">Директория для создаваемых временных файлов базы данных</param>
        /// <param name="templatesDirPath">Директория с файлами шаблонов баз данных</param>
        public ArchiveEventsMigrator(IDbConnectorFactory connectorFactory, string destinationDirPath,
            string tempDbDirPath, string templatesDirPath) : base(
            ArchiveEvents, connectorFactory, destinationDirPath, tempDbDirPath, templatesDirPath)
        {
        }

        /// <inheritdoc/>
        protected override MigrationResult StartMigrationInternal(IDbConnector sourceConnector,
            IDbConnector targetConnector, CancellationToken ct)
        {
            // Taken once, so every message text inserted during this run carries the same tick
            // value.
            var currentTicks = DateTime.UtcNow.Ticks;

            try
            {
                // Exceptions from MoveEvents land in the handlers below, including those thrown
                // while the lazy source reader is enumerated; batches committed before the failure
                // stay in the target.
                MoveEvents(sourceConnector, targetConnector, currentTicks, ct);
            }
            catch (Exception ex) when (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                // Cancellation ends in a failure result with the localized cancel text rather than
                // propagating to the caller.
                return MigrationResult.CreateFailure(
                    this, TextResourcesHelper.GetString(TextResources.MigrationCanceled));
            }
            catch (Exception ex)
            {
                // The whole exception, stack trace included through ToString, is appended to the
                // localized error text.
                return MigrationResult.CreateFailure(
                    this, $"{TextResourcesHelper.GetString(TextResources.MigrationError)}: {ex}");
            }

            // Success carries the temporary database path held by the base class.
            return MigrationResult.CreateSuccess(this, TempDbFilePath);
        }

        /// <inheritdoc/>
        protected override IEnumerable<Event> GetEvents(IDbConnector sourceConnector,
            CancellationToken ct)
        {
            // The column order in this SELECT fixes the ordinals read below, so adding or
            // reordering a column means renumbering every Get call. The IN list takes the
            // placeholder string supplied by the base class.
            var sqlCommand =
                 $@"SELECT 
                    [DateTime],
                    [SubjectID],
                    [SubjectTypeID],
                    [SubjectName],
                    [MessageTypeID],
                    [MessageCategoryID],
                    [MessageTextID],
                    [SubSubjectID],
                    [SubSubjectTypeID],
                    [UserID],
                    [UserName],
                    [DivisionID],
                    [KeyID],
                    [PositionID]
                FROM 
                    [PrinoNix].[dbo].[Event]
                WHERE 
                    [MessageTypeID] IN ({EventGuidParametersString})";

            // Binds the values of _eventTypes to the EventGuidParameters names, so the IN list is
            // filled through parameters rather than concatenated text.
            var command = sourceConnector.CreateCommand(sqlCommand)
                .AddParameters(EventGuidParameters, _eventTypes.Values);

            using IDataReader reader = command.ExecuteReader(ct);
            // Because this method is an iterator, the query runs only once a caller starts
            // enumerating. The reader stays open until enumeration finishes or the enumerator is
            // disposed.
            while (reader.Read())
            {
                // Checked on every row, so a long read stops between rows once cancellation is
                // requested.
                ct.ThrowIfCancellationRequested();

                var dateTime = reader.GetDateTime(0);
                var subjectId = reader.GetGuid(1);
                var subjectTypeId = reader.GetGuid(2);
                var subjectName = reader.GetString(3);
                var messageTypeId = reader.GetGuid(4);
                var messageCategoryId = reader.GetGuid(5);
                var messageTextId = reader.GetGuid(6);
                // Ordinals 7, 8, 11, 12 and 13 go through GetGuidOrEmpty, while the remaining
                // columns use the plain readers.
                var subSubjectId = reader.GetGuidOrEmpty(7);
                var subSubjectTypeId = reader.GetGuidOrEmpty(8);
                var userId = reader.GetGuid(9);
                var userName = reader.GetString(10);
                var divisionId = reader.GetGuidOrEmpty(11);
                var keyId = reader.GetGuidOrEmpty(12);
                var positionId = reader.GetGuidOrEmpty(13);

                // The last six arguments are filled with empty GUID and empty string pairs because
                // this query selects no data for them.
                yield return new Event(dateTime, subjectId, subjectTypeId, subjectName,
                    messageTypeId, messageCategoryId, messageTextId, subSubjectId, subSubjectTypeId,
                    userId, userName, divisionId, keyId, positionId,
                    Guid.Empty, string.Empty, Guid.Empty, string.Empty, Guid.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Переносит сообщения из одной БД в другую
        /// </summary>
        /// <param name="sourceConnector">Соединение с исходной БД</param>
        /// <param name="targetConnector">Соединение с целевой БД (temporaryDb)</param>
        /// <param name="currentTicks">Тики, которые записываются при вставке текстов сообщений</param>
        /// <param name="ct">CancellationToken</param>
        private void MoveEvents(IDbConnector sourceConnector, IDbConnector targetConnector,
            long currentTicks, CancellationToken ct)
        {
            // No query runs here because GetEvents is lazy. The count query on the next line runs
            // first, and the event reader opens at the foreach.
            var archiveEvents = GetEvents(sourceConnector, ct);
            var totalEvents = GetEventsCount(sourceConnector, ct);
            var eventsTransferred = 0;
            // Tracks text ids already copied in this run, so events that share a text do not
            // insert its localized messages again.
            var insertedTextIds = new HashSet<Guid>();
            IDbTransaction? transaction = null;

            foreach (var archiveEvent in archiveEvents)
            {
                // The transaction is opened on demand, so an empty source never opens one and each
                // batch after a commit gets a fresh one.
                if (transaction == null)
                {
                    transaction = targetConnector.StartTransaction();
                }

                // A new text is inserted in the same transaction as the first event that
                // references it. Its id is recorded only after all its localized messages are
                // written.
                if (!insertedTextIds.Contains(archiveEvent.MessageTextId))
                {
                    foreach (var localizedMessage in GetLocalizedMessages(sourceConnector, archiveEvent.MessageTextId, ct))
                    {
                        InsertMessageText(targetConnector, archiveEvent.MessageTextId, localizedMessage, currentTicks, transaction, ct);
                    }
                    insertedTextIds.Add(archiveEvent.MessageTextId);
                }
                InsertEvent(targetConnector, archiveEvent, transaction, ct);

                eventsTransferred++;
                // Every 500th event reports progress and commits the batch. For example, 1234
                // events commit after 500 and 1000, and the block after the loop commits the
                // remaining 234 and reports 1234 of the total.
                if (eventsTransferred % 500 == 0)
                {
                    RaiseMigrationProgressChanged(new Progress(eventsTransferred, totalEvents,
                        TextResourcesHelper.GetString(TextResources.TransferringEventsProgressMessage, Name,
                            eventsTransferred, totalEvents)));

                    transaction.Commit();
                    transaction.Dispose();
                    // Cleared so the next iteration starts a new transaction.
                    transaction = null;
                }
            }
            // Skipped when the event count is zero or an exact multiple of 500. In those cases no
            // transaction is open, and no final progress report is raised here.
            if (transaction != null)
            {
                RaiseMigrationProgressChanged(new Progress(eventsTransferred, totalEvents,
                        TextResourcesHelper.GetString(TextResources.TransferringEventsProgressMessage, Name,
                            eventsTransferred, totalEvents)));

                transaction.Commit();
                transaction.Dispose();
                transaction = null;
            }
        }

        /// <summary>
        /// Вставляет событие в целевую БД
        /// </summary>
        private static void InsertEvent(IDbConnector targetConnector, Event archiveEvent,
            IDbTransaction transaction, CancellationToken ct)
        {
            // This list drives both the column list and the parameter list, so the two stay in the
            // same order.
            var columnNames = new List<string>
            {
                ArchiveTables.Event.EventTimeInt64,
                ArchiveTables.Event.SubjectId,
                ArchiveTables.Event.SubjectTypeId,
                ArchiveTables.Event.SubjectName,
                ArchiveTables.Event.MessageTypeId,
                ArchiveTables.Event.MessageCategoryId,
                ArchiveTables.Event.MessageTextId
            };

            // For example, this gives "[EventTimeInt64], [SubjectId], ..." and "@EventTimeInt64,
            // @SubjectId, ...".
            var columnNamesString = String.Join(", ", columnNames.Select(s => "[" + s + "]"));
            var paramNamesString = String.Join(", ", columnNames.Select(s => "@" + s));

            var sqlCommand = $@"INSERT INTO [{ArchiveTables.Event.TableName}] 
                ({columnNamesString}) 
                VALUES 
                ({paramNamesString})";

            // Only these seven fields are stored; the sub-subject, user, division, key and
            // position values read in GetEvents are not written to this table. ToUniversalTime
            // converts a Local or Unspecified DateTime as local time and leaves a Utc one
            // unchanged. GUIDs pass through the ToUpper extension before binding.
            var command = targetConnector.CreateCommand(sqlCommand)
                .AddParameter(ArchiveTables.Event.EventTimeInt64, archiveEvent.DateTime.ToUniversalTime().Ticks)
                .AddParameter(ArchiveTables.Event.SubjectId, archiveEvent.SubjectId.ToUpper())
                .AddParameter(ArchiveTables.Event.SubjectTypeId, archiveEvent.SubjectTypeId.ToUpper())
                .AddParameter(ArchiveTables.Event.SubjectName, archiveEvent.SubjectName)
                .AddParameter(ArchiveTables.Event.MessageTypeId, archiveEvent.MessageTypeId.ToUpper())
                .AddParameter(ArchiveTables.Event.MessageCategoryId, archiveEvent.MessageCategoryId.ToUpper())
                .AddParameter(ArchiveTables.Event.MessageTextId, archiveEvent.MessageTextId.ToUpper());

            // Runs inside the batch transaction from MoveEvents, so the event is committed or lost
            // together with the rest of its batch.
            command.ExecuteNonQuery(ct, transaction);
        }
    }
}
