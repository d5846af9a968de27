/*
 * Supplies the shared steps for migrators that copy event data from a source database into a
 * SQLite file. The target is first prepared by copying either the existing destination file or a
 * template into the temp directory, and later writes go to that copy. Access keys and employees
 * are read from the source, cached per instance, and inserted into the Key and Person tables.
 * Their new integer row IDs are stored in caller-owned dictionaries keyed by source GUID. Persons
 * are inserted with empty group and position GUIDs, so UpdateEmployerPositions must run after the
 * person inserts to fill them in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using EventsMigrator.Migrators.Sqlite.ACS;
using EventsMigrator.Utils;

namespace EventsMigrator.Migrators.Sqlite;

internal abstract class BaseSqliteMigrator : BaseMigrator
{
    /// <summary>
    /// Group and position GUIDs that UpdateEmployerPositions writes onto a person that is already
    /// inserted.
    /// </summary>
    protected record Position(Guid GroupId, Guid PositionId);
    
    private readonly string _destinationDirPath;
    private readonly string _templatesDirPath;
    protected readonly string _tempDbDirPath;
    
    /// <summary>
    /// Per-instance cache, so access keys and employees are queried from the source at most once
    /// for the life of this migrator, even across several calls.
    /// </summary>
    private readonly SqliteCache _cache = new();
    
    /// <summary>
    /// Path.ChangeExtension replaces or appends the extension, so a DbName of Events gives
    /// Events.dbs; the same file name is used in the destination, template and temp directories.
    /// </summary>
    protected string DbFileName => Path.ChangeExtension(DbName, ".dbs");
    protected string TempDbFilePath => Path.Combine(_tempDbDirPath, DbFileName);
    public override string DestinationDirPath => _destinationDirPath;
    
    protected BaseSqliteMigrator(
        IReadOnlyDictionary<string, Guid> eventGuids,
        IDbConnectorFactory connectorFactory,
        string destinationDirPath,
        string tempDbDirPath,
        string templatesDirPath
    ) 
        : base(eventGuids, connectorFactory)
    {
        _destinationDirPath = destinationDirPath;
        _tempDbDirPath = tempDbDirPath;
        _templatesDirPath = templatesDirPath;
    }

    internal const string MigrationCompleteFlag = "0F14527F-B567-4582-9B75-7501A4EBC2F3";

    /// <summary>
    /// Unlike the other inserts here, this one runs inside the caller's transaction, so the row is
    /// committed or rolled back together with that transaction; the id is stored through ToUpper,
    /// the same form GetIdByGuid uses for lookups.
    /// </summary>
    protected static void InsertMessageText(
        IDbConnector targetConnector,
        Guid messageTextId,
        Message message,
        long currentTicks,
        IDbTransaction transaction,
        CancellationToken ct)
    {
        const string insertCommand = @"INSERT INTO [MessageText] 
                (
                    [Id],
                    [Culture],
                    [Text],
                    [LastUsageInt64]
                ) 
                VALUES 
                (
                    @Id,
                    @Culture,
                    @Text,
                    @LastUsageInt64
                )";
        
        targetConnector.CreateCommand(insertCommand)
            .AddParameter("Id", messageTextId.ToUpper())
            .AddParameter("Culture", message.Locale)
            .AddParameter("Text", message.Text)
            .AddParameter("LastUsageInt64", currentTicks)
            .ExecuteNonQuery(ct, transaction, -1);
    }

    /// <summary>
    /// Builds the connection to the working copy. The destination file is preferred so earlier
    /// migrated data is kept, and the template is used only when no destination file exists. If
    /// neither exists, FileNotFoundException names the template path.
    /// </summary>
    protected override IConnectionParameters GetTargetConnectionParameters()
    {
        var destFilePath = Path.Combine(_destinationDirPath, DbFileName);
        var templateFilePath = Path.Combine(_templatesDirPath, DbFileName);
        
        // The && short-circuits, so the template is not looked at once the destination copy
        // succeeded; File.Copy without overwrite throws IOException if the temp file already
        // exists, so the temp path must be free before this runs.
        if (!CopyIfExists(destFilePath, TempDbFilePath) &&
            !CopyIfExists(templateFilePath, TempDbFilePath))
        {
            throw new FileNotFoundException("Template file not found", templateFilePath);
        }
        
        return new SqliteConnectionParameters
        {
            PathToDbFile = TempDbFilePath,
        };
    }
    

    /// <summary>
    /// Inserts every source access key and records the key GUID to new Key row ID in
    /// accessKeyCache, overwriting any earlier entry for the same GUID.
    /// </summary>
    protected void MoveAccessKeys(
            IDbConnector sourceConnector, 
            IDbConnector targetConnector,
            long currentTicks,
            Dictionary<Guid, int> accessKeyCache,
            CancellationToken ct)
    {
        var accessKeys = _cache.GetCachedOrQuery(GetAccessKeys, sourceConnector, ct);
        
        var count = 0;
        foreach (var accessKey in accessKeys)
        {
            // Progress is reported before items 0, 10, 20 and so on; with 25 keys the messages
            // show 0/25, 10/25 and 20/25, and no final 25/25 is sent.
            if (count % 10 == 0)
            {
                var message = TextResourcesHelper.GetString(
                    TextResources.KeyMigrationProgressMessage, 
                    Name, 
                    count, 
                    accessKeys.Count);
                
                RaiseMigrationProgressChanged(new Progress(count, accessKeys.Count, message));
            }

            var key = InsertAccessKey(targetConnector, accessKey.Id, currentTicks, accessKey.Code, ct);
            accessKeyCache[accessKey.Id] = key;
            count++;
        }
    }
    
    /// <summary>
    /// Adds a placeholder key with empty data under a fresh random GUID, so it does not collide
    /// with a source key; since that GUID is not returned, the caller reaches the row only through
    /// the returned row ID.
    /// </summary>
    protected static int InsertUnknownAccessKey(
        IDbConnector targetConnector,
        long currentTicks,
        IDictionary<Guid, int> accessKeyCache,
        CancellationToken ct)
    {
        var keyGlobalId = Guid.NewGuid();
        accessKeyCache[keyGlobalId] = InsertAccessKey(targetConnector, keyGlobalId, currentTicks, string.Empty, ct);
        return accessKeyCache[keyGlobalId];
    }
    
    /// <summary>
    /// Same pattern for persons: a fresh GUID with an empty surname, inserted through the
    /// old-format overload so the row gets empty group and position GUIDs.
    /// </summary>
    protected static int InsertUnknownPerson(
        IDbConnector targetConnector,
        long currentTicks,
        IDictionary<Guid, int> employerCache,
        CancellationToken ct)
    {
        var employerGlobalId = Guid.NewGuid();
        employerCache[employerGlobalId] = InsertPerson(
            targetConnector, 
            currentTicks, 
            new OldFormatEmployer(employerGlobalId, string.Empty),
            ct);
        
        return employerCache[employerGlobalId];
    }

    /// <summary>
    /// Inserts old-format employers into Person and maps each source GUID to its row ID; a progress
    /// message without counts is raised once per employer, before its insert.
    /// </summary>
    protected void MoveOldFormatEmployers(
            IDbConnector sourceConnector, 
            IDbConnector targetConnector, 
            long currentTicks,
            IDictionary<Guid, int> personCache,
            CancellationToken ct)
    {
        foreach (var oldFormatEmployer in GetOldFormatEmployers(sourceConnector, ct))
        {
            RaiseMigrationProgressChanged(new Progress(
                TextResourcesHelper.GetString(TextResources.TransferOldStyleEmployeesProgressMessage, Name)));
            
            personCache[oldFormatEmployer.Id] = InsertPerson(
                targetConnector,
                currentTicks,
                oldFormatEmployer,
                ct);
        }
    }
    
    /// <summary>
    /// Employees come from the per-instance cache, so a second call reuses the list read by the
    /// first; each personCache entry is overwritten with the newest row ID for that GUID.
    /// </summary>
    protected void MoveEmployers(
            IDbConnector sourceConnector, 
            IDbConnector targetConnector, 
            long currentTicks,
            IDictionary<Guid, int> personCache,
            CancellationToken ct)
    {
        var employers = _cache.GetCachedOrQuery(GetEmployers, sourceConnector, ct);

        var count = 0;
        foreach (var employer in employers)
        {
            if (count % 10 == 0)
            {
                RaiseMigrationProgressChanged(new Progress(
                    count,
                    employers.Count,
                    TextResourcesHelper.GetString(TextResources.MigrationEmployeesProgressMessage, Name, count, employers.Count)
                ));
            }

            personCache[employer.Id] = InsertPerson(
                targetConnector,
                currentTicks,
                employer,
                ct);

            count++;
        }
    }
    
    /// <summary>
    /// Old-format rows have only an id and a surname, so the id also fills Hash, and group and
    /// position get empty GUIDs until UpdateEmployerPositions replaces them.
    /// </summary>
    private static int InsertPerson(
            IDbConnector targetConnector, 
            long currentTicks, 
            OldFormatEmployer oldFormatEmployer,
            CancellationToken ct)
    {
        const string insertCommand = @"INSERT INTO [Person]
                (
                    [LastUsageInt64],
                    [PersonId],
                    [Hash],
                    [Surname],
                    [GroupId],
                    [PositionId]
                )
                VALUES
                (
                    @LastUsageInt64,
                    @PersonId,
                    @Hash,
                    @Surname,
                    @GroupId,
                    @PositionId
                )";
        
        targetConnector.CreateCommand(insertCommand)
            .AddParameter("LastUsageInt64", currentTicks)
            .AddParameter("PersonId", oldFormatEmployer.Id.ToUpper())
            .AddParameter("Hash", oldFormatEmployer.Id.ToUpper())
            .AddParameter("Surname", oldFormatEmployer.Surname)
            .AddParameter("GroupId", Guid.Empty.ToUpper())
            .AddParameter("PositionId", Guid.Empty.ToUpper())
            .ExecuteNonQuery(ct, null, -1);
        
        // Reads back the new row's ID column by searching PersonId for the GUID just written.
        return GetIdByGuid(targetConnector, SQLiteTables.Person.TableName, SQLiteTables.Person.PersonId, oldFormatEmployer.Id, ct);
    }

    /// <summary>
    /// Full employer record: Hash comes from the source EmployeeID column rather than the row id,
    /// Division becomes Group, and group and position GUIDs start empty.
    /// </summary>
    private static int InsertPerson(
            IDbConnector targetConnector, 
            long currentTicks, 
            Employer employer,
            CancellationToken ct)
    {
        const string insertCommand = @"INSERT INTO [Person]
                (
                    [LastUsageInt64],
                    [PersonId],
                    [Hash],
                    [Name],
                    [Surname],
                    [Patronymic],
                    [WorkPhone],
                    [PersonalPhone],
                    [Group],
                    [GroupId],
                    [Position],
                    [PositionId],
                    [Photo]
                )
                VALUES
                (
                    @LastUsageInt64,
                    @PersonId,
                    @Hash,
                    @Name,
                    @Surname,
                    @Patronymic,
                    @WorkPhone,
                    @PersonalPhone,
                    @Group,
                    @GroupId,
                    @Position,
                    @PositionId,
                    @Photo
                )";
        
        targetConnector.CreateCommand(insertCommand)
            .AddParameter("LastUsageInt64", currentTicks)
            .AddParameter("PersonId", employer.Id.ToUpper())
            .AddParameter("Hash", employer.Hash.ToUpper())
            .AddParameter("Name", employer.Name)
            .AddParameter("Surname", employer.Surname)
            .AddParameter("Patronymic", employer.Patronymic)
            .AddParameter("WorkPhone", employer.WorkPhoneNumber)
            .AddParameter("PersonalPhone", employer.PersonalPhoneNumber)
            .AddParameter("Group", employer.Division)
            .AddParameter("GroupId", Guid.Empty.ToUpper())
            .AddParameter("Position", employer.Position)
            .AddParameter("PositionId", Guid.Empty.ToUpper())
            .AddParameter("Photo", employer.Photo)
            .ExecuteNonQuery(ct, null, -1);
        
        return GetIdByGuid(targetConnector, SQLiteTables.Person.TableName, SQLiteTables.Person.PersonId, employer.Id, ct);
    }
    
    /// <summary>
    /// Lazy iterator: the source query runs on first enumeration and its reader stays open until
    /// enumeration ends, which is why SqliteCache materializes it with ToList.
    /// </summary>
    private static IEnumerable<Employer> GetEmployers(IDbConnector connector, CancellationToken ct)
    {
        const string selectSql = @"SELECT 
                    [ID],
                    [EmployeeID],
                    [Name],
                    [Surname],
                    [Patronymic],
                    [Position],
                    [WorkPhone],
                    [PersonalPhone],
                    [Division],
                    [Photo] 
                FROM 
                    [VNEvent].[dbo].[Employers]";
        
        using var dataReader = connector.CreateCommand(selectSql).ExecuteReader(ct, null, -1);
        while (dataReader.Read())
        {
            // Cancellation is checked once per row, so a large table can be abandoned part-way
            // through the read.
            ct.ThrowIfCancellationRequested();
            
            var id = dataReader.GetGuid(0);
            var hash = dataReader.GetGuid(1);
            var name = dataReader.GetString(2);
            var surname = dataReader.GetString(3);
            var patronymic = dataReader.GetString(4);
            var position = dataReader.GetString(5);
            var workPhone = dataReader.GetString(6);
            var personalPhone = dataReader.GetString(7);
            var division = dataReader.GetString(8);
            // GetValue returns DBNull for a NULL photo, and the as cast turns that into null
            // instead of throwing.
            var photo = dataReader.GetValue(9) as byte[];
            
            // The arguments pass surname before name, so their order differs from the column order
            // read above.
            yield return new(id, hash, surname, name, patronymic, position, workPhone, personalPhone, division, photo);
        }
    }
    
    /// <summary>
    /// Every key is inserted as non-guest and uses its GUID as both KeyId and Hash; the returned
    /// value is the row ID found by KeyId.
    /// </summary>
    private static int InsertAccessKey(
            IDbConnector targetConnector,
            Guid keyGuid, 
            long currentTicks, 
            string data,
            CancellationToken ct)
    {
        const string insertCommand = @"INSERT INTO [Key]
                (
                    [KeyId], 
                    [LastUsageInt64], 
                    [Hash], 
                    [Data], 
                    [IsGuest]
                ) 
                VALUES
                (
                    @KeyId, 
                    @LastUsageInt64, 
                    @Hash, 
                    @Data, 
                    @IsGuest
                )";
        
        targetConnector.CreateCommand(insertCommand)
            .AddParameter("KeyId", keyGuid.ToUpper())
            .AddParameter("LastUsageInt64", currentTicks)
            .AddParameter("Hash", keyGuid.ToUpper())
            .AddParameter("Data", data)
            .AddParameter("IsGuest", 0)
            .ExecuteNonQuery(ct, null, -1);
        
        return GetIdByGuid(targetConnector, SQLiteTables.Key.TableName, SQLiteTables.Key.KeyId, keyGuid, ct);
    }
    
    /// <summary>
    /// Applies each positionCache entry, keyed by source person GUID, to the Person row whose
    /// integer ID personCache holds for that GUID. Persons missing from personCache are skipped
    /// without error.
    /// </summary>
    protected void UpdateEmployerPositions(
            IDbConnector targetConnector, 
            IReadOnlyDictionary<Guid, int> personCache, 
            IReadOnlyDictionary<Guid, Position> positionCache,
            CancellationToken ct)
    {
        const string updateCommand = @"UPDATE [Person] 
                    SET 
                        [GroupId] = @GroupId, 
                        [PositionId] = @PositionId 
                    WHERE 
                        [ID] = @PersonId";

        var totalCount = positionCache.Count;
        var count = 0;
        foreach (var (personId, position) in positionCache)
        {
            if (count % 10 == 0)
            {
                var message = TextResourcesHelper.GetString(
                    TextResources.UpdatingPositionsAndDepartmentsProgressMessage, 
                    Name, 
                    count, 
                    totalCount);
                
                RaiseMigrationProgressChanged(new Progress(count, totalCount, message));
            }
                
            // A skipped entry advances count too, so the same progress is not reported again.
            if (!personCache.TryGetValue(personId, out var dbId))
            {
                count++;
                continue;
            }
            
            targetConnector.CreateCommand(updateCommand)
                .AddParameter("GroupId", position.GroupId.ToUpper())
                .AddParameter("PositionId", position.PositionId.ToUpper())
                .AddParameter("PersonId", dbId)
                .ExecuteNonQuery(ct, null, -1);

            count++;
        }
    }

    /// <summary>
    /// Looks up a row's integer ID through a text GUID column; if several rows match, only the
    /// first is read, and no match throws NotSupportedException.
    /// </summary>
    protected static int GetIdByGuid(
            IDbConnector targetConnector,
            string tableName,
            string guidColumnName,
            string guidValue,
            CancellationToken ct)
    {
        const string guidParamName = "ParamName";
        // Table and column names become part of the SQL text because identifiers cannot be
        // parameters; only the GUID value is passed as a parameter.
        var sql = $"SELECT [ID] FROM [{tableName}] WHERE [{guidColumnName}] = @{guidParamName}";
        
        using var readerForRowId = targetConnector.CreateCommand(sql)
            .AddParameter(guidParamName, guidValue)
            .ExecuteReader(ct, null, -1);
        
        if (!readerForRowId.Read())
        {
            throw new NotSupportedException("Unexpected empty output");
        }

        return readerForRowId.GetInt32(0);
    }
    
    /// <summary>
    /// Formats the GUID with the same ToUpper used on insert, so the lookup matches the stored
    /// text.
    /// </summary>
    private static int GetIdByGuid(
            IDbConnector targetConnector,
            string tableName,
            string guidColumnName,
            Guid guidValue,
            CancellationToken ct) =>
        GetIdByGuid(targetConnector, tableName, guidColumnName, guidValue.ToUpper(), ct);
    
    /// <summary>
    /// Lazy like GetEmployers; each key carries its own id, the owning employee's hash and its
    /// code, which InsertAccessKey's callers store as the Key row's Data.
    /// </summary>
    private static IEnumerable<AccessKey> GetAccessKeys(IDbConnector connector, CancellationToken ct)
    {
        const string selectSql = @"SELECT 
                    [ID], [EmployeeHashID], [Code] 
                FROM 
                    [VNEvent].[dbo].[AccessKeys]";
        
        using var dataReader = connector.CreateCommand(selectSql).ExecuteReader(ct, null, -1);
        while (dataReader.Read())
        {
            ct.ThrowIfCancellationRequested();
            
            var id = dataReader.GetGuid(0);
            var hash = dataReader.GetGuid(1);
            var code = dataReader.GetString(2);
            
            yield return new(id, hash, code);
        }
    }

    /// <summary>
    /// Target table and column names; GetIdByGuid takes these, so its lookups use the same
    /// identifiers as the insert statements.
    /// </summary>
    protected static class SQLiteTables
    {
        public static class Key
        {
            public const string TableName = "Key";
            public const string KeyId = "KeyId";
            public const string LastUsageInt64 = "LastUsageInt64";
            public const string Hash = "Hash";
            public const string Data = "Data";
            public const string IsGuest = "IsGuest";
        }
    
        public static class MessageText
        {
            public const string TableName = "MessageText";
            public const string ID = "Id";
            public const string Culture = "Culture";
            public const string Text = "Text";
            public const string LastUsageInt64 = "LastUsageInt64";
        }
        
        public static class Person
        {
            public const string TableName = "Person";
            public const string LastUsageInt64 = "LastUsageInt64";
            public const string PersonId = "PersonId";
            public const string Hash = "Hash";
            public const string Name = "Name";
            public const string Surname = "Surname";
            public const string Patronymic = "Patronymic";
            public const string WorkPhone = "WorkPhone";
            public const string PersonalPhone = "PersonalPhone";
            public const string Group = "Group";
            public const string GroupId = "GroupId";
            public const string Position = "Position";
            public const string PositionId = "PositionId";
            public const string Photo = "Photo";
        }
    }

    /// <summary>
    /// Returns whether the source existed, letting the caller fall back to the next candidate file.
    /// </summary>
    private static bool CopyIfExists(string sourceFilePath, string destFilePath)
    {
        var isFileExist = File.Exists(sourceFilePath);
        if (isFileExist)
        {
            File.Copy(sourceFilePath, destFilePath);
        }

        return isFileExist;
    }
}
