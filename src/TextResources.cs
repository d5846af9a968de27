/*
 * Declares keys for text resources, grouped by regions for the main window, migrator names,
 * exceptions and the wrapper, followed by progress and result messages.
 */
namespace EventsMigrator
{
    public enum TextResources
    {
        #region MainWindow
        /// <summary>
        /// Members take implicit integer values from zero in declaration order, so inserting or
        /// reordering a key shifts the value of every key after it.
        /// </summary>
        WindowTitle,
        VNPath,
        InstanceName,
        UserName,
        Password,
        StartButton,
        StopButton,
        #endregion

        #region MigrationHandler
        ACSEventsMigratorName,
        ArchiveEventsMigratorName,
        ACSConfigurationEventsMigratorName,
        SystemEventsMigratorName,
        #endregion

        #region ExceptionHandler
        VideoNetRunningException,
        DeployNotEnoughSpaceException,
        MigrationAlreadyCompletedException,
        VNEventNoVersionDbException,
        DbIsTooOldException,
        UnexpectedException,
        AlreadyMigrated,
        #endregion

        #region MigratorWrapper
        WarningMessageBoxHeader,
        ConnectionErrorMessageBoxHeader,
        MigrationResultMessageBoxHeader,
        IncorrectConnectionDbParametersErrorMessage,
        #endregion

        /// <summary>
        /// Keys from here to the end sit outside any region.
        /// </summary>
        IsCloseProgramMessage,
        FileDeploymentProgressMessage,
        CreatingTemporaryDirectoryProgressMessage,
        DeletingTemporaryFilesProgressMessage,
        LoadingConfigurationProgressMessage,
        StartingMigrationProgressMessage,
        CancelMigrationProgressMessage,
        KeyMigrationProgressMessage,
        GettingOldStyleEmployeesProgressMessage,
        TransferOldStyleEmployeesProgressMessage,
        MigrationEmployeesProgressMessage,
        UpdatingPositionsAndDepartmentsProgressMessage,
        TransferringEventsProgressMessage,
        RecordingMigrationNoteProgressMessage,
        /// <summary>
        /// This enum member only shares its name with the MigrationResult type that
        /// IMigrator.StartMigration returns.
        /// </summary>
        MigrationResult,
        SuccessMigrationResult,
        ErrorMigrationResult,
        BreakMigration,
        MigrationStoppedByUser,
        MigrationCanceled,
        MigrationError
    }
}
