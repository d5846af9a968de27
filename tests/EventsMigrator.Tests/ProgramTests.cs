using System.Diagnostics;
using EventsMigrator.Migrators.Sqlite;

namespace EventsMigrator.Tests;

/// <summary>
/// The program's parts (settings, VN watcher, deployer, cleaner) and one run of its start.
/// </summary>
public class ProgramTests : IDisposable
{
    private readonly string _dirPath = Directory.CreateTempSubdirectory("migrator-program-").FullName;

    public void Dispose() => Directory.Delete(_dirPath, true);

    [Fact]
    public async Task SettingsFileGivesTheConnectionParameters()
    {
        File.WriteAllText(Path.Combine(_dirPath, ConfigReader.SettingsFileName), @"Data Source=HOST\VN;User ID=vn;Password=p");

        var parameters = await new ConfigReader().GetConnectionParameters(_dirPath);

        // The whole object is compared, and the Data Source text becomes DbName unchanged,
        // backslash included.
        Assert.Equal(new MsSqlConnectionParameters { DbName = @"HOST\VN", Username = "vn", Password = "p" }, parameters);
    }

    [Fact]
    public void WatcherSeesVNStart()
    {
        // A copy of /bin/sleep named after the VN process stands in for VN, so the started process
        // has the name the watcher looks for.
        var vnFilePath = Path.Combine(_dirPath, VNWatcher.VNProcessName);
        File.Copy("/bin/sleep", vnFilePath);
        File.SetUnixFileMode(vnFilePath, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var watcher = new VNWatcherFactory().Build();
        using var detected = new ManualResetEventSlim();
        watcher.DetectedVNIsRunning += detected.Set;
        // Checked before any process starts, so this must be false.
        Assert.False(watcher.IsVNRunning());

        watcher.StartWatching();
        // The argument 30 makes sleep outlast the 10-second wait.
        using var vn = Process.Start(vnFilePath, "30");
        try
        {
            Assert.True(detected.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(watcher.IsVNRunning());
        }
        finally
        {
            // The process is killed in finally, so a failed assertion does not leave it running.
            vn.Kill();
        }
    }

    [Fact]
    public async Task DeployReplacesAnOlderFileInTheDestinationFolder()
    {
        var destinationDirPath = Path.Combine(_dirPath, "VN", "SystemEvents");
        Directory.CreateDirectory(destinationDirPath);
        File.WriteAllText(Path.Combine(destinationDirPath, "SystemEvents.dbs"), "older");
        var sourceFilePath = Path.Combine(_dirPath, "SystemEvents.dbs");
        File.WriteAllText(sourceFilePath, "new");

        // The deployer for the destination folder writes the file under its own name, replacing
        // "older".
        await new DeployerFactory().Build(destinationDirPath).DeployAsync(sourceFilePath);

        Assert.Equal("new", File.ReadAllText(Path.Combine(destinationDirPath, "SystemEvents.dbs")));
    }

    [Fact]
    public void CleanEmptiesTheFolder()
    {
        File.WriteAllText(Path.Combine(_dirPath, "a.dbs"), "a");
        Directory.CreateDirectory(Path.Combine(_dirPath, "sub", "deeper"));

        new CleanerFactory().Build().Clean(_dirPath);

        // The file and the nested folders are gone, while the folder itself still exists, since it
        // can still be enumerated.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dirPath));
    }

    [Fact]
    public async Task ProgramDeploysNothingWhenAMigratorFailsThenAllFourFilesThenRefusesASecondRunAndAWrongPassword()
    {
        using var source = new SourceServer();
        source.AddEvent("VNEvent", "8D5144C7-8329-429D-A001-18D624215100", source.AddText("Core started"));
        var parameters = source.Parameters();
        Directory.CreateDirectory(source.VNDirPath);
        File.WriteAllText(Path.Combine(source.VNDirPath, ConfigReader.SettingsFileName),
            $"Data Source={parameters.DbName};User ID={parameters.Username};Password={parameters.Password}");
        // Renaming PrinoNix's Event table makes the player events migrator fail, while the other
        // migrators can still read their data.
        source.Execute("PrinoNix", "ALTER TABLE [Event] RENAME TO [HiddenEvent]");

        var (exitCode, output) = await RunProgram(source.VNDirPath);

        Assert.Equal(1, exitCode);
        // No .dbs file exists anywhere under VN, so nothing was deployed, not even for the
        // migrators that succeeded.
        Assert.Empty(Directory.EnumerateFiles(source.VNDirPath, "*.dbs", SearchOption.AllDirectories));

        // Restoring the table name lets the next run succeed, which also shows the failed run left
        // no migration flag.
        source.Execute("PrinoNix", "ALTER TABLE [HiddenEvent] RENAME TO [Event]");
        (exitCode, output) = await RunProgram(source.VNDirPath);

        Assert.Equal(0, exitCode);
        Assert.All(Enum.GetValues<EventType>(), t => Assert.True(File.Exists(Path.Combine(source.VNDirPath, $"{t}", $"{t}.dbs"))));
        // The SystemEvents file holds only the single seeded event.
        Assert.Single(SourceServer.Rows(Path.Combine(source.VNDirPath, "SystemEvents", "SystemEvents.dbs"), "SELECT * FROM [Event]"));
        var success = $": {TextResourcesHelper.GetString(TextResources.SuccessMigrationResult)}";
        // Each type's result line ends with ": " and the success text, so four such lines are
        // expected.
        Assert.Equal(4, output.Split(Environment.NewLine).Count(line => line.EndsWith(success)));

        (exitCode, output) = await RunProgram(source.VNDirPath);
        Assert.Equal(1, exitCode);
        // The third run finds the flag that the second run set.
        Assert.Contains(TextResourcesHelper.GetString(TextResources.MigrationAlreadyCompletedException), output);

        (exitCode, output) = await RunProgram(source.VNDirPath, "--password", "wrong");
        Assert.Equal(1, exitCode);
        // "--password wrong" overrides the password in the settings file, so the connection is
        // refused.
        Assert.Contains(TextResourcesHelper.GetString(TextResources.IncorrectConnectionDbParametersErrorMessage), output);
    }

    /// <summary>
    /// Console.Out is swapped for a StringWriter to capture the program's output, and it is
    /// restored in finally even if Main throws.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunProgram(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            return (await Program.Main(args), output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
