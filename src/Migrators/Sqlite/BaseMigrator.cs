namespace EventsMigrator.Migrators.Sqlite;

/// <summary>
/// Common part of the migrators: the map of migrated event types and the query parameters built
/// from it, progress reporting, the target connection, and the source queries that every migrator
/// shares.
/// </summary>
internal abstract class BaseMigrator : IMigrator
{
    #region Records
    public record Message(string Locale, string Text);

    public record Employer(
        Guid Id,
        Guid Hash,
        string Surname,
        string Name,
        string Patronymic,
        string Position,
        string WorkPhoneNumber,
        string PersonalPhoneNumber,
        string Division,
        byte[]? Photo);

    public record OldFormatEmployer(Guid Id, string Surname);

    public record AccessKey(Guid Id, Guid Hash, string Code);

    public record Event(
        DateTime DateTime,
        Guid SubjectId,
        Guid SubjectTypeId,
        string SubjectName,
        Guid MessageTypeId,
        Guid MessageCategoryId,
        Guid MessageTextId,
        Guid SubSubjectId,
        Guid SubSubjectTypeId,
        Guid UserId,
        string UserName,
        Guid DivisionId,
        Guid KeyId,
        Guid PositionId,
        Guid MessageSubtypeId,
        string MessageText,
        Guid CarId,
        string CarNumber,
        Guid AcsDbInfoId,
        string AcsDbName);
    #endregion

    #region Source table/column names
    protected static class Tables
    {
        public static class Event
        {
            public const string TableName = "Event";
            public const string DateTime = "DateTime";
            public const string SubjectId = "SubjectID";
            public const string SubjectTypeId = "SubjectTypeID";
            public const string SubjectName = "SubjectName";
            public const string MessageTypeId = "MessageTypeID";
            public const string MessageCategoryId = "MessageCategoryID";
            public const string MessageTextId = "MessageTextID";
            public const string SubSubjectId = "SubSubjectID";
            public const string SubSubjectTypeId = "SubSubjectTypeID";
            public const string UserId = "UserID";
            public const string UserName = "UserName";
            public const string DivisionId = "DivisionID";
            public const string KeyId = "KeyID";
            public const string PositionId = "PositionID";
        }
    }
    #endregion

    /// <summary>
    /// Event type name to message type GUID; GetEvents and GetEventsCount read only these types.
    /// </summary>
    protected readonly IReadOnlyDictionary<string, Guid> _eventTypes;
    private readonly IDbConnectorFactory _connectorFactory;

    /// <summary>
    /// One parameter name per event type, in the order of _eventTypes.Values.
    /// </summary>
    protected IReadOnlyList<string> EventGuidParameters { get; }

    /// <summary>
    /// For example "@EventType0, @EventType1", for a MessageTypeID IN (...) filter.
    /// </summary>
    protected string EventGuidParametersString { get; }

    /// <summary>
    /// The SQL Server database whose Event table this migrator reads.
    /// </summary>
    protected virtual string SourceDbName => "VNEvent";

    public abstract string Name { get; }
    public abstract EventType EventType { get; }
    public abstract string DestinationDirPath { get; }
    public string DbName => EventType.ToString();

    public event Action<Progress>? MigrationProgressChanged;

    protected BaseMigrator(IReadOnlyDictionary<string, Guid> eventGuids, IDbConnectorFactory connectorFactory)
    {
        _eventTypes = eventGuids;
        _connectorFactory = connectorFactory;
        EventGuidParameters = Enumerable.Range(0, eventGuids.Count).Select(i => $"EventType{i}").ToList();
        EventGuidParametersString = string.Join(", ", EventGuidParameters.Select(p => $"@{p}"));
    }

    /// <summary>
    /// Opens the target database and runs the migration on it. An error before
    /// StartMigrationInternal runs, such as a missing template, becomes a failure result.
    /// </summary>
    public MigrationResult StartMigration(IDbConnector msSqlConnector, CancellationToken token)
    {
        try
        {
            using var targetConnector = _connectorFactory.Build(GetTargetConnectionParameters());
            return StartMigrationInternal(msSqlConnector, targetConnector, token);
        }
        catch (Exception exc)
        {
            return MigrationResult.CreateFailure(this, $"{TextResourcesHelper.GetString(TextResources.MigrationError)}: {exc}");
        }
    }

    protected abstract MigrationResult StartMigrationInternal(IDbConnector sourceConnector, IDbConnector targetConnector, CancellationToken ct);

    protected abstract IEnumerable<Event> GetEvents(IDbConnector sourceConnector, CancellationToken ct);

    protected abstract IConnectionParameters GetTargetConnectionParameters();

    protected void RaiseMigrationProgressChanged(Progress progress) => MigrationProgressChanged?.Invoke(progress);

    /// <summary>
    /// Counts the rows that GetEvents reads.
    /// </summary>
    protected int GetEventsCount(IDbConnector sourceConnector, CancellationToken ct)
    {
        var sql = $@"SELECT COUNT(*) 
                FROM 
                    [{SourceDbName}].[dbo].[{Tables.Event.TableName}] 
                WHERE 
                    [{Tables.Event.MessageTypeId}] IN ({EventGuidParametersString})";

        using var reader = sourceConnector.CreateCommand(sql)
            .AddParameters(EventGuidParameters, _eventTypes.Values)
            .ExecuteReader(ct);
        reader.Read();
        return reader.GetInt32(0);
    }

    /// <summary>
    /// Returns the texts of one message, one per culture.
    /// </summary>
    protected IReadOnlyList<Message> GetLocalizedMessages(IDbConnector sourceConnector, Guid messageTextId, CancellationToken ct)
    {
        const string sql = @"SELECT [Culture], [Text] 
                FROM 
                    [VNEvent].[dbo].[MessageTexts] 
                WHERE 
                    [MessageTextID] = @MessageTextID";

        using var reader = sourceConnector.CreateCommand(sql)
            .AddParameter("MessageTextID", messageTextId)
            .ExecuteReader(ct);
        var messages = new List<Message>();
        while (reader.Read())
        {
            messages.Add(new Message(reader.GetString(0), reader.GetString(1)));
        }

        return messages;
    }

    /// <summary>
    /// Returns the employees kept in the old format, of which only the id and surname are known.
    /// </summary>
    protected IReadOnlyList<OldFormatEmployer> GetOldFormatEmployers(IDbConnector sourceConnector, CancellationToken ct)
    {
        RaiseMigrationProgressChanged(new Progress(
            TextResourcesHelper.GetString(TextResources.GettingOldStyleEmployeesProgressMessage)));

        const string sql = "SELECT [ID], [Surname] FROM [VNEvent].[dbo].[OldEmployers]";
        using var reader = sourceConnector.CreateCommand(sql).ExecuteReader(ct);
        var employers = new List<OldFormatEmployer>();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            employers.Add(new OldFormatEmployer(reader.GetGuid(0), reader.GetString(1)));
        }

        return employers;
    }
}
