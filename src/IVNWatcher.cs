/*
 * Declares a disposable watcher that checks, or signals by event, whether VN is running.
 */
namespace EventsMigrator;

public interface IVNWatcher : IDisposable
{
    bool IsVNRunning();
    void StartWatching();
    event Action DetectedVNIsRunning;
}
