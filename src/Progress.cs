namespace EventsMigrator;

/// <summary>
/// This is one progress report: a message, and the counts when the step is counted.
/// </summary>
public class Progress
{
    public int? Current { get; }
    public int? Total { get; }
    public string Message { get; }

    public Progress(int current, int total, string message)
    {
        Current = current;
        Total = total;
        Message = message;
    }

    public Progress(string message) => Message = message;

    public override string ToString() => Total is null ? Message : $"[{Current}/{Total}] {Message}";
}
