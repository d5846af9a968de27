/*
 * Signals a migration error through a plain message-only exception.
 */
using System;

namespace EventsMigrator.Migrators;

public class OldDbVideoNetVersionException : Exception
{
    public OldDbVideoNetVersionException(string message) : base(message)
    {
    }
}
