using System.Data.SqlClient;
using EventsMigrator.Migrators;
using EventsMigrator.Migrators.Sqlite;
using static EventsMigrator.Tests.SourceServer;

namespace EventsMigrator.Tests;

/// <summary>
/// The four migration jobs and the manager's rules, run against the SQL Server stand-in.
/// </summary>
public class MigrationJobTests
{
    /// <summary>
    /// Message type ids passed to AddEvent. In the tests below, GrantedPassage, DeniedPassage and
    /// Passage end up in ACS events, KeyAdded in configuration events, CoreStarted in system
    /// events, and ArchiveReplayFragment in player events.
    /// </summary>
    private const string GrantedPassage = "E707B000-9014-4C32-8C1D-51757C2B632E";
    private const string DeniedPassage = "AA6FBDBC-5842-44F9-8FE4-8AF72006E24B";
    private const string Passage = "3F3000CD-5F9B-44BF-B085-CA678CD2DE9B";
    private const string ArchiveReplayFragment = "ADF6E0C7-AB5C-4F55-9FB9-71B3678940C2";
    private const string KeyAdded = "B5E3E7B6-1AC7-4E3F-956C-2894B26678AB";
    private const string CoreStarted = "8D5144C7-8329-429D-A001-18D624215100";

    /// <summary>
    /// Fails with the result's error message as the assertion text, then returns the migrated temp
    /// file path for the caller to query.
    /// </summary>
    private static string Succeeded(MigrationResult result)
    {
        Assert.True(result.Status == MigrationStatus.Success, result.ErrorMessage);
        return result.TempDbFilePath!;
    }

    private static (string Anna, string Boris, string AnnaKey, string BorisKey) AddPersonsAndKeys(SourceServer source)
    {
        string anna = NewId(), boris = NewId(), annaKey = NewId(), borisKey = NewId();
        source.Execute("VNEvent", "INSERT INTO [Employers] VALUES (@p0, @p0, 'Anna', 'Ivanova', 'A.', 'Engineer', '1', '2', 'Lab', NULL), (@p1, @p1, 'Boris', 'Petrov', 'B.', 'Guard', '3', '4', 'Gate', X'01')", anna, boris);
        source.Execute("VNEvent", "INSERT INTO [OldEmployers] VALUES (@p0, 'Sidorov')", NewId());
        source.Execute("VNEvent", "INSERT INTO [AccessKeys] VALUES (@p0, @p2, '0001'), (@p1, @p3, '0002')", annaKey, borisKey, anna, boris);
        return (anna, boris, annaKey, borisKey);
    }

    [Fact]
    public void AcsEventsAreLinkedToTheirPersonsKeysTextsAndBreathalyzerReadings()
    {
        using var source = new SourceServer();
        var (anna, boris, annaKey, borisKey) = AddPersonsAndKeys(source);
        string division = NewId(), position = NewId(), granted = source.AddText("Access granted (0.15)");
        source.AddEvent("VNEvent", GrantedPassage, granted, anna, annaKey, division, position);
        source.AddEvent("VNEvent", GrantedPassage, granted, anna, annaKey);
        source.AddEvent("VNEvent", DeniedPassage, source.AddText("Access denied (x)"), boris, borisKey);
        source.AddEvent("VNEvent", Passage, source.AddText("Passage (0.3)"), null, NewId());

        var db = Succeeded(Assert.Single(source.Migrate(EventType.ACSEvents)));

        // In ID order the expected rows are the two employers, the former employer, and then an
        // empty row. The fourth event has no person and a key id that is not in AccessKeys, and it
        // joins to that empty person and empty key.
        Assert.Equal(["Ivanova", "Petrov", "Sidorov", ""], Rows(db, "SELECT [Surname] FROM [Person] ORDER BY [ID]").Select(r => r[0]));
        Assert.Equal(["0001", "0002", ""], Rows(db, "SELECT [Data] FROM [Key] ORDER BY [ID]").Select(r => r[0]));
        var events = Rows(db, @"SELECT p.[Surname], k.[Data], e.[BreathalyzerFactor], c.[CarId], a.[AcsDbName], e.[MessageCategoryId] = e.[SubjectId]
            FROM [Event] e JOIN [Person] p ON p.[ID] = e.[PersonId] JOIN [Key] k ON k.[ID] = e.[KeyId]
            JOIN [Car] c ON c.[ID] = e.[CarId] JOIN [AcsDbInfo] a ON a.[ID] = e.[AcsDbInfoId] ORDER BY e.rowid");
        // The factor equals the number in parentheses of the granted text, 0.15. The denied text's
        // "(x)" and the personless passage event's "(0.3)" both end up null.
        Assert.Equal(
            [["Ivanova", "0001", 0.15], ["Ivanova", "0001", 0.15], ["Petrov", "0002", null], ["", "", null]],
            events.Select(e => e[..3]));
        // Every event links to a car whose id is the empty Guid in upper case and to the AcsDbInfo
        // row named MigratedDb. Each event also has MessageCategoryId equal to SubjectId, and
        // SQLite reports that comparison as 1.
        Assert.All(events, e => Assert.Equal((Guid.Empty.ToString().ToUpperInvariant(), "MigratedDb", 1L), (e[3], e[4], e[5])));
        // Three text ids are used, with the granted text shared by two events, and each id has two
        // cultures. That gives 6 rows, so the shared text is not copied twice.
        Assert.Equal(6, Rows(db, "SELECT * FROM [MessageText]").Count);
        // The Russian text keeps the "ru: " prefix that AddText gives it.
        Assert.Equal(["ru: Access granted (0.15)"], Rows(db, $"SELECT [Text] FROM [MessageText] WHERE [Id] = '{granted}' AND [Culture] = 'ru'").Select(r => r[0]));
        // The division and position passed only with the first Anna event end up in her Person
        // row's GroupId and PositionId.
        Assert.Equal([division, position], Rows(db, $"SELECT [GroupId], [PositionId] FROM [Person] WHERE [PersonId] = '{anna}'").Single());
    }

    [Fact]
    public void PlayerEventsAreReadFromPrinoNixAndOnlyForTheirTypes()
    {
        using var source = new SourceServer();
        var replay = source.AddText("Replay");
        // The same replay text backs a PrinoNix event and a VNEvent event. Only the PrinoNix event
        // of the archive replay type is expected in the output; the CoreStarted event in PrinoNix
        // and the VNEvent copy are left out.
        source.AddEvent("PrinoNix", ArchiveReplayFragment, replay);
        source.AddEvent("PrinoNix", CoreStarted, source.AddText("Core started"));
        source.AddEvent("VNEvent", ArchiveReplayFragment, replay);

        var db = Succeeded(Assert.Single(source.Migrate(EventType.PlayerEvents)));

        Assert.Equal([ArchiveReplayFragment], Rows(db, "SELECT [MessageTypeId] FROM [Event]").Select(r => r[0]));
        // Both cultures of the text are copied, and ordering by Culture puts "en" before "ru".
        Assert.Equal(["Replay", "ru: Replay"], Rows(db, $"SELECT [Text] FROM [MessageText] WHERE [Id] = '{replay}' ORDER BY [Culture]").Select(r => r[0]));
    }

    [Fact]
    public void AcsConfigurationEventsAreLinkedToTheirPersonsAndKeys()
    {
        using var source = new SourceServer();
        var (_, boris, _, borisKey) = AddPersonsAndKeys(source);
        // Boris gets a KeyAdded event and a granted passage, but only the KeyAdded one comes back
        // as a configuration event.
        source.AddEvent("VNEvent", KeyAdded, source.AddText("Key added"), boris, borisKey);
        source.AddEvent("VNEvent", GrantedPassage, source.AddText("Access granted"), boris, borisKey);

        var db = Succeeded(Assert.Single(source.Migrate(EventType.ACSConfigurationEvents)));

        Assert.Equal([["Petrov", "0002", "Key added"]], Rows(db, @"SELECT p.[Surname], k.[Data], m.[Text] FROM [Event] e
            JOIN [Person] p ON p.[ID] = e.[PersonId] JOIN [Key] k ON k.[ID] = e.[KeyId]
            JOIN [MessageText] m ON m.[Id] = e.[MessageTextId] AND m.[Culture] = 'en'"));
    }

    [Fact]
    public void SystemEventsAreMovedWithTheirTexts()
    {
        using var source = new SourceServer();
        source.AddEvent("VNEvent", CoreStarted, source.AddText("Core started"));

        var db = Succeeded(Assert.Single(source.Migrate(EventType.SystemEvents)));

        // "Door 1" is the fixed SubjectName that AddEvent writes for every event.
        Assert.Equal([["Door 1", "Core started"]], Rows(db, @"SELECT e.[SubjectName], m.[Text] FROM [Event] e
            JOIN [MessageText] m ON m.[Id] = e.[MessageTextId] AND m.[Culture] = 'en'"));
    }

    [Fact]
    public void AnExistingDestinationFileIsKeptAndAMissingTemplateFailsOnlyItsMigrator()
    {
        using var source = new SourceServer();
        // A copy of the template is placed where the SystemEvents migrator writes, and then
        // TemplatesDirPath is pointed at an empty folder, so no template can be found.
        var destinationDirPath = Directory.CreateDirectory(Path.Combine(source.VNDirPath, "SystemEvents")).FullName;
        File.Copy(Path.Combine(source.TemplatesDirPath, "SystemEvents.dbs"), Path.Combine(destinationDirPath, "SystemEvents.dbs"));
        source.TemplatesDirPath = Directory.CreateTempSubdirectory().FullName;
        // Rows is used here only to run the insert on the existing file; its empty result is
        // ignored.
        Rows(Path.Combine(destinationDirPath, "SystemEvents.dbs"), "INSERT INTO [Event] ([SubjectName]) VALUES ('earlier')");
        source.AddEvent("VNEvent", CoreStarted, source.AddText("Core started"));

        var results = source.Migrate(EventType.SystemEvents, EventType.PlayerEvents);

        // The earlier row comes first, so the migrated row was added to the existing file and
        // SystemEvents succeeded without a template. PlayerEvents had no existing file and fails
        // with the template message.
        Assert.Equal(["earlier", "Door 1"], Rows(Succeeded(results[0]), "SELECT [SubjectName] FROM [Event] ORDER BY rowid").Select(r => r[0]));
        Assert.Equal(MigrationStatus.Failure, results[1].Status);
        Assert.Contains("Template file not found", results[1].ErrorMessage);
    }

    [Fact]
    public async Task CancellingGivesCanceledResultsAndRecordsNoFlag()
    {
        using var source = new SourceServer();
        AddPersonsAndKeys(source);
        // The first run uses a token that is already canceled, and every result carries the
        // canceled message.
        var canceled = TextResourcesHelper.GetString(TextResources.MigrationCanceled);

        var results = await source.BuildManager(EventType.SystemEvents, EventType.PlayerEvents)
            .StartMigration(source.Parameters(), new CancellationToken(true));
        Assert.All(results, r => Assert.Equal(canceled, r.ErrorMessage));

        using var cts = new CancellationTokenSource();
        var manager = source.BuildManager(EventType.ACSEvents);
        // The second run cancels from the progress handler once a report with a Total arrives, so
        // the cancel happens during the migration.
        manager.ProgressChanged += progress => { if (progress.Total is not null) cts.Cancel(); };
        Assert.Equal(canceled, Assert.Single(await manager.StartMigration(source.Parameters(), cts.Token)).ErrorMessage);

        // If either canceled run had recorded the migration flag, this run would throw
        // MigrationAlreadyCompletedException, as the next test shows.
        Assert.Single(source.Migrate(EventType.SystemEvents));
    }

    [Fact]
    public async Task ARefusedConnectionVersionOrSecondRunThrows()
    {
        using var source = new SourceServer();
        await Assert.ThrowsAsync<SqlException>(() => source.BuildManager(EventType.SystemEvents).StartMigration(source.Parameters("wrong"), default));

        Succeeded(Assert.Single(source.Migrate(EventType.SystemEvents)));
        await Assert.ThrowsAsync<MigrationAlreadyCompletedException>(() => source.BuildManager(EventType.SystemEvents).StartMigration(source.Parameters(), default));

        // With a null version the DbVersion table stays empty. A manager with no event types still
        // checks the version and throws before it migrates anything.
        using var noVersion = new SourceServer(version: null);
        await Assert.ThrowsAsync<NoDbVersionException>(() => noVersion.BuildManager().StartMigration(noVersion.Parameters(), default));
        using var tooOld = new SourceServer(version: MigratorManager.MinimumDbVersion - 1);
        await Assert.ThrowsAsync<OldDbVideoNetVersionException>(() => tooOld.BuildManager().StartMigration(tooOld.Parameters(), default));
    }
}
