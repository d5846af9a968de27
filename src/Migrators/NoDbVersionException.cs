using System;

namespace EventsMigrator.Migrators;

/// <summary>
/// Raised when the VNEvent database has no version recorded.
/// </summary>
public class NoDbVersionException : Exception
{
    public NoDbVersionException(string message) : base(message)
    {
    }
}
