using System;

namespace EventsMigrator.Migrators;

/// <summary>
/// Raised when the source database already carries the flag of a completed migration.
/// </summary>
public class MigrationAlreadyCompletedException : Exception
{
    public MigrationAlreadyCompletedException(string message) : base(message)
    {
    }
}
