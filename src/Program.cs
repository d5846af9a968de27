/*
 * Runs a whole migration from the command line: it takes the VN folder and connection settings
 * from VN's configuration, lets arguments override them, and refuses to start while VN is running.
 * It then migrates each EventType into a new temp folder, deploys the results into the VN folder
 * only if all of them succeeded, empties and deletes the temp folder, and prints the results.
 * Ctrl+C and the watcher seeing VN start both cancel one token that the manager receives. The exit
 * code is 0 only on full success; any failure, stop or exception gives 1.
 */
using System.Data.Common;
using EventsMigrator.Migrators;
using EventsMigrator.Migrators.Sqlite;

namespace EventsMigrator;

/// <summary>
/// The start, a console form of the main window: it reads VN's settings, migrates every event kind
/// into a temp folder, deploys the results into the VN folder and prints them.
/// Usage: EventsMigrator [VN folder] [--instance NAME] [--user NAME] [--password PASSWORD]
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        Console.WriteLine(TextResourcesHelper.GetString(TextResources.WindowTitle));
        try
        {
            return await RunAsync(args);
        }
        catch (Exception exc)
        {
            ShowException(exc);
            return 1;
        }
    }

    /// <summary>
    /// Returns 0 only when every migrator succeeded and its file was deployed.
    /// </summary>
    private static async Task<int> RunAsync(string[] args)
    {
        // An odd count of arguments starts with the VN folder; the rest are option-value pairs.
        var configReader = new ConfigReader();
        var vnPath = args.Length % 2 == 1 ? args[0] : configReader.GetDefaultVNPath();
        // A repeated option, such as --user given twice, makes ToDictionary throw, and Main prints
        // that as an unexpected error. An option name other than the three read below is kept but
        // never used.
        var options = args.Skip(args.Length % 2).Chunk(2).ToDictionary(pair => pair[0], pair => pair[1]);

        Console.WriteLine(TextResourcesHelper.GetString(TextResources.LoadingConfigurationProgressMessage));
        // Any setting that comes back null becomes an empty string below. So the values are never
        // null, which the Password! further down relies on.
        var settings = await configReader.GetConnectionParameters(vnPath);
        var connectionParameters = new MsSqlConnectionParameters
        {
            DbName = options.GetValueOrDefault("--instance", settings.DbName ?? string.Empty),
            Username = options.GetValueOrDefault("--user", settings.Username ?? string.Empty),
            Password = options.GetValueOrDefault("--password", settings.Password ?? string.Empty),
        };
        Console.WriteLine($"{TextResourcesHelper.GetString(TextResources.VNPath)}: {vnPath}");
        Console.WriteLine($"{TextResourcesHelper.GetString(TextResources.InstanceName)}: {connectionParameters.DbName}");
        Console.WriteLine($"{TextResourcesHelper.GetString(TextResources.UserName)}: {connectionParameters.Username}");
        // One star per character, so only the password's length is shown.
        Console.WriteLine($"{TextResourcesHelper.GetString(TextResources.Password)}: {new string('*', connectionParameters.Password!.Length)}");

        using var watcher = new VNWatcherFactory().Build();
        // This check runs before the temp folder exists, so returning here leaves nothing to clean
        // up. The using above disposes the watcher's timer when RunAsync ends.
        if (watcher.IsVNRunning())
        {
            Show(TextResources.WarningMessageBoxHeader, TextResourcesHelper.GetString(TextResources.VideoNetRunningException));
            return 1;
        }

        Console.WriteLine(TextResourcesHelper.GetString(TextResources.CreatingTemporaryDirectoryProgressMessage));
        var tempDirPath = Directory.CreateTempSubdirectory("EventsMigrator-").FullName;
        IReadOnlyCollection<MigrationResult> results;
        try
        {
            results = await MigrateAndDeployAsync(vnPath, tempDirPath, connectionParameters, watcher);
        }
        finally
        {
            Console.WriteLine(TextResourcesHelper.GetString(TextResources.DeletingTemporaryFilesProgressMessage));
            // Directory.Delete without the recursive flag needs an empty folder, so the cleaner
            // must run first. An exception thrown in this finally replaces any exception that came
            // from the migration.
            new CleanerFactory().Build().Clean(tempDirPath);
            Directory.Delete(tempDirPath);
        }

        Show(TextResources.MigrationResultMessageBoxHeader, string.Join(Environment.NewLine, results));
        return results.All(result => result.Status == MigrationStatus.Success) ? 0 : 1;
    }

    /// <summary>
    /// Ctrl+C, or VN starting, stops the migration. The files are deployed only when every migrator
    /// succeeded, the same rule as the migration flag, so a run after a stop or a failure starts
    /// again from the same files.
    /// </summary>
    private static async Task<IReadOnlyCollection<MigrationResult>> MigrateAndDeployAsync(
        string vnPath,
        string tempDirPath,
        MsSqlConnectionParameters connectionParameters,
        IVNWatcher watcher)
    {
        var connectorFactory = new DbConnectorFactory();
        var migratorFactory = new MigratorFactory(connectorFactory);
        var templatesDirPath = Path.Combine(AppContext.BaseDirectory, "Templates");
        // The Select is deferred, so each migrator is built only when the manager enumerates the
        // sequence.
        var migrators = Enum.GetValues<EventType>()
            .Select(eventType => migratorFactory.BuildSqliteMigrator(eventType, vnPath, tempDirPath, templatesDirPath));
        var manager = new MigratorManagerFactory(connectorFactory).Build(migrators);
        manager.ProgressChanged += Console.WriteLine;

        using var cts = new CancellationTokenSource();
        TextResources? stopReason = null;
        void Stop(TextResources reason)
        {
            // Only the first reason is kept. If Ctrl+C is pressed and VN then starts, only the
            // user-stop message is printed.
            stopReason ??= reason;
            Console.WriteLine(TextResourcesHelper.GetString(TextResources.CancelMigrationProgressMessage));
            cts.Cancel();
        }

        ConsoleCancelEventHandler onCancelKeyPress = (_, e) =>
        {
            // Setting Cancel keeps the process alive, so the migration can stop through the token
            // and the finally blocks and temp cleanup still run.
            e.Cancel = true;
            Stop(TextResources.MigrationStoppedByUser);
        };
        Console.CancelKeyPress += onCancelKeyPress;
        watcher.DetectedVNIsRunning += () => Stop(TextResources.VideoNetRunningException);
        watcher.StartWatching();
        Console.WriteLine($"{TextResourcesHelper.GetString(TextResources.StartButton)} ({TextResourcesHelper.GetString(TextResources.StopButton)}: Ctrl+C)");

        IReadOnlyCollection<MigrationResult> results;
        try
        {
            results = await manager.StartMigration(connectionParameters, cts.Token);
        }
        finally
        {
            // The handler is removed here, so a Ctrl+C during deployment or cleanup ends the
            // process in the default way.
            Console.CancelKeyPress -= onCancelKeyPress;
        }

        if (stopReason is { } reason)
        {
            Console.WriteLine(TextResourcesHelper.GetString(reason));
        }

        // If even one of several results is not Success, no file is deployed, including those of
        // the migrators that did succeed.
        if (results.Any(result => result.Status != MigrationStatus.Success))
        {
            return results;
        }

        Console.WriteLine(TextResourcesHelper.GetString(TextResources.FileDeploymentProgressMessage));
        var deployerFactory = new DeployerFactory();
        foreach (var result in results)
        {
            // Files are deployed one at a time. An exception here passes through RunAsync's
            // cleanup to Main. TempDbFilePath is expected to be set on every successful result.
            await deployerFactory.Build(result.Migrator.DestinationDirPath).DeployAsync(result.TempDbFilePath!);
        }

        return results;
    }

    /// <summary>
    /// Each exception the program tells apart is shown with its own text, any other as unexpected.
    /// </summary>
    private static void ShowException(Exception exc)
    {
        switch (exc)
        {
            // DbException is the base class of any ADO.NET provider's database errors, so every
            // database error is reported as bad connection parameters plus the provider's message.
            case DbException:
                Show(TextResources.ConnectionErrorMessageBoxHeader,
                    $"{TextResourcesHelper.GetString(TextResources.IncorrectConnectionDbParametersErrorMessage)}{Environment.NewLine}{exc.Message}");
                break;
            // These exceptions carry text meant for the user, so their message is shown unchanged.
            case DeployNotEnoughSpaceException or MigrationAlreadyCompletedException or NoDbVersionException or OldDbVideoNetVersionException:
                Show(TextResources.WarningMessageBoxHeader, exc.Message);
                break;
            default:
                // The exception's message is passed as the format argument of the
                // UnexpectedException text.
                Show(TextResources.WarningMessageBoxHeader, TextResourcesHelper.GetString(TextResources.UnexpectedException, exc.Message));
                break;
        }
    }

    /// <summary>
    /// The console form of a message box: the header between == marks, then the text on the next
    /// line.
    /// </summary>
    private static void Show(TextResources header, string text)
    {
        Console.WriteLine($"== {TextResourcesHelper.GetString(header)} ==");
        Console.WriteLine(text);
    }
}
