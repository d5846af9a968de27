using System.Diagnostics;

namespace EventsMigrator;

/// <summary>
/// This looks for VN's process by name. After StartWatching it polls every second and raises
/// DetectedVNIsRunning each time VN appears.
/// </summary>
public class VNWatcher : IVNWatcher
{
    public const string VNProcessName = "VN";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private Timer? _timer;
    private bool _wasRunning;

    public event Action? DetectedVNIsRunning;

    public bool IsVNRunning()
    {
        var processes = Process.GetProcessesByName(VNProcessName);
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    public void StartWatching()
    {
        _wasRunning = IsVNRunning();
        _timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
    }

    public void Dispose() => _timer?.Dispose();

    private void Poll()
    {
        var isRunning = IsVNRunning();
        if (isRunning && !_wasRunning)
        {
            DetectedVNIsRunning?.Invoke();
        }

        _wasRunning = isRunning;
    }
}
