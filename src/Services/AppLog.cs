/*
 * Keeps an in-memory, thread-safe log capped at the newest 500 entries and raises Changed after
 * every add or clear, so views can re-read it through Snapshot. Gate guards the list, and the
 * event fires only after the lock is released.
 */
namespace BrireTo.UploadUtility.Services;

public static class AppLog
{
    private const int MaxEntries = 500;
    private static readonly object Gate = new();
    private static readonly List<LogEntry> Entries = new();

    public static event Action? Changed;

    public static void Info(string message) => Add(LogLevel.Info, message);

    public static void Warn(string message) => Add(LogLevel.Warn, message);

    public static void Error(string message) => Add(LogLevel.Error, message);

    public static void Ok(string message) => Add(LogLevel.Ok, message);

    public static void Clear()
    {
        lock (Gate)
        {
            Entries.Clear();
        }

        Changed?.Invoke();
    }

    public static IReadOnlyList<LogEntry> Snapshot()
    {
        lock (Gate)
        {
            // Returns a copy so callers can enumerate it while other threads keep adding.
            return Entries.ToList();
        }
    }

    private static void Add(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, message);
        lock (Gate)
        {
            Entries.Add(entry);
            // The oldest entries go first: adding the 501st entry removes the one at index zero.
            while (Entries.Count > MaxEntries)
            {
                Entries.RemoveAt(0);
            }
        }

        Changed?.Invoke();
    }
}
