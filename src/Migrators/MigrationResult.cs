/*
 * Carries the outcome of one migrator's run: either success with the path of the temporary
 * database it produced, or failure with an error message. It also renders either outcome as a
 * localized text line.
 */
namespace EventsMigrator.Migrators;

public class MigrationResult
{
    public MigrationStatus Status { get; }
    public IMigrator Migrator { get; }
    public string? TempDbFilePath { get; }
    public string? ErrorMessage { get; }

    /// <summary>
    /// Private so that only the two factories below build instances, which keeps the pairing:
    /// success has a path and no message, failure the reverse, so the ErrorMessage! in ToString is
    /// non-null.
    /// </summary>
    private MigrationResult(
        MigrationStatus status,
        IMigrator migrator,
        string? tempDbFilePath,
        string? errorMessage
    )
    {
        Status = status;
        Migrator = migrator;
        TempDbFilePath = tempDbFilePath;
        ErrorMessage = errorMessage;
    }

    public static MigrationResult CreateSuccess(IMigrator migrator, string tempDbFilePath) =>
        new(MigrationStatus.Success, migrator, tempDbFilePath, null);

    public static MigrationResult CreateFailure(IMigrator migrator, string errorMessage) =>
        new(MigrationStatus.Failure, migrator, null, errorMessage);

    public override string ToString()
    {
        string resultMessage =
            Status == MigrationStatus.Success
                ? TextResourcesHelper.GetString(TextResources.SuccessMigrationResult)
                : TextResourcesHelper.GetString(TextResources.ErrorMigrationResult, ErrorMessage!);

        return TextResourcesHelper.GetString(TextResources.MigrationResult, Migrator.Name, resultMessage);
    }
}
