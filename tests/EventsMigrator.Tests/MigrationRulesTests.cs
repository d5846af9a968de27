/*
 * Checks rules that need no database: the text of a migration result, each event type's folder and
 * database name, and that every text resource key gives non-blank text. Migrators are built with
 * null! as the connector factory and are never run.
 */
using EventsMigrator.Migrators;
using EventsMigrator.Migrators.Sqlite;

namespace EventsMigrator.Tests;

/// <summary>
/// Rules that need no database: result texts, where each kind is written, and the texts.
/// </summary>
public class MigrationRulesTests
{
    /// <summary>
    /// "/vn" is the default destination and is the base that DestinationDirPath is checked against;
    /// the temp and template paths are not checked.
    /// </summary>
    private static IMigrator BuildMigrator(EventType eventType, string destination = "/vn") =>
        new MigratorFactory(null!).BuildSqliteMigrator(eventType, destination, "/tmp", "/templates");

    [Fact]
    public void MigrationResultTextNamesTheMigratorAndTheOutcome()
    {
        var migrator = BuildMigrator(EventType.SystemEvents);

        Assert.Equal("System events: migrated", MigrationResult.CreateSuccess(migrator, "/tmp/x.dbs").ToString());
        // The failure text is the migrator's display name, then "failed.", then the message after
        // a space.
        Assert.Equal("System events: failed. disk error", MigrationResult.CreateFailure(migrator, "disk error").ToString());
    }

    [Fact]
    public void EachEventTypeGetsItsOwnSubfolderAndDbName()
    {
        foreach (var eventType in Enum.GetValues<EventType>())
        {
            var migrator = BuildMigrator(eventType);

            Assert.Equal(eventType, migrator.EventType);
            Assert.Equal(eventType.ToString(), migrator.DbName);
            Assert.Equal(Path.Combine("/vn", eventType.ToString()), migrator.DestinationDirPath);
        }

        // 42 is outside the enum, so the factory throws NotSupportedException.
        Assert.Throws<NotSupportedException>(() => BuildMigrator((EventType)42));
    }

    [Fact]
    public void EveryTextResourceHasAText()
    {
        foreach (var key in Enum.GetValues<TextResources>())
        {
            // Sample format arguments are passed so that texts which take arguments can be
            // formatted, and the key name becomes the failure message.
            Assert.False(string.IsNullOrWhiteSpace(TextResourcesHelper.GetString(key, "a", 1, 2)), key.ToString());
        }
    }
}
