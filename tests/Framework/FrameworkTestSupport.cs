/*
 * Shared helpers for the framework tests: a small keyed record, an observer that logs each
 * delivery as a short text entry, and a polling wait for conditions that background work makes
 * true.
 */
using Qualarix.Framework.LiveData;

namespace Qualarix.Tests.Framework;

internal sealed record Item(string Id, int Rank, string Name = "");

/// <summary>
/// Records what a keyed source delivers, in order.
/// </summary>
internal sealed class KeyedRecorder<T> : IKeyedObserver<string, T> where T : class
{
    public List<string> Events { get; } = [];
    public List<KeyChange<string, T>> Changes { get; } = [];

    public void OnReset(KeyedSnapshot<string, T> snapshot)
    {
        // Entries read "reset:" with the snapshot count or "changed:" with the number of changes.
        // The lock on Events guards both lists, so an entry is never split from its changes.
        lock (Events) Events.Add($"reset:{snapshot.Count}");
    }

    public void OnChanged(KeyedSnapshot<string, T> snapshot, IReadOnlyList<KeyChange<string, T>> changes)
    {
        lock (Events)
        {
            Events.Add($"changed:{changes.Count}");
            Changes.AddRange(changes);
        }
    }
}

internal static class Wait
{
    /// <summary>
    /// Limit bounds this polling loop and also every WaitAsync call in the tests.
    /// </summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Polls a condition that background loads make true.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Limit;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            // Checks the condition every 5 ms and throws TimeoutException once Limit has passed.
            await Task.Delay(5);
        }
    }
}
