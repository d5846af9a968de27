/*
 * Declares a factory that builds a new ICleaner with no arguments.
 */
namespace EventsMigrator;

public interface ICleanerFactory
{
    ICleaner Build();
}
