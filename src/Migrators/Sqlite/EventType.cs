/*
 * Lists the event categories the factory uses to choose which migrator to build.
 */
namespace EventsMigrator.Migrators.Sqlite
{
    public enum EventType
    {
        ACSEvents,
        PlayerEvents,
        ACSConfigurationEvents,
        SystemEvents
    }
}
