/*
 * Maps each supported SQLite event type to its concrete migrator. Every migrator gets the shared
 * connector factory, the temp and template directories, and its own destination subfolder.
 */
using System;
using System.IO;

namespace EventsMigrator.Migrators;

public class MigratorFactory : IMigratorFactory
{
    private readonly IDbConnectorFactory _connectorFactory;
    
    public MigratorFactory(IDbConnectorFactory connectorFactory) =>
        _connectorFactory = connectorFactory;
    
    #region IMigratorFactory

    public IMigrator BuildSqliteMigrator(
        Sqlite.EventType eventType, 
        string destinationDirPath, 
        string tempDbDirPath,
        string templatesDirPath
    )
    {
        // The subfolder is named after the enum value, so PlayerEvents with a destination of D
        // goes to D/PlayerEvents even though the archive migrator serves it.
        var destinationDataDirPath = Path.Combine(destinationDirPath, eventType.ToString());
        
        // Any value outside the four named cases, such as an undefined integer cast to the enum,
        // throws NotSupportedException listing the valid names.
        return eventType switch
        {
            Sqlite.EventType.ACSEvents =>
                new Sqlite.ACS.ACSEventsMigrator(_connectorFactory, destinationDataDirPath, tempDbDirPath, templatesDirPath),
            
            Sqlite.EventType.PlayerEvents =>
                new Sqlite.Archive.ArchiveEventsMigrator(_connectorFactory, destinationDataDirPath, tempDbDirPath, templatesDirPath),
            
            Sqlite.EventType.ACSConfigurationEvents =>
                new Sqlite.Configuration.ACSConfigurationEventsMigrator(_connectorFactory, destinationDataDirPath, tempDbDirPath, templatesDirPath),
            
            Sqlite.EventType.SystemEvents =>
                new Sqlite.System.SystemEventsMigrator(_connectorFactory, destinationDataDirPath, tempDbDirPath, templatesDirPath),
            
            _ => 
                throw new NotSupportedException($"Unexpected {nameof(Sqlite.EventType)} '{eventType}', expected values: [ {string.Join(", ", Enum.GetNames<Sqlite.EventType>())} ]")
        };
    }

    #endregion
}
