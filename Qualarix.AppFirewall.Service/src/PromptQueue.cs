/*
 * Holds pending prompts keyed by package SID or path, a dismissed set that blocks re-offers, and
 * the latest new-program notices, all under one lock. Each visible change bumps _version and
 * completes the current completion source, which WaitAsync uses for long polling: a caller passes
 * the last version it saw and gets the state back at once, on the next change, or at timeout.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall.Service;

internal sealed class PromptQueue
{
    /// <summary>
    /// At 64 pending prompts new keys are dropped silently, while prompts already pending still
    /// update.
    /// </summary>
    private const int Limit = 64;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Prompt> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _dismissed = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(long Version, NewProgram Program)> _news = [];
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _version;

    public static string Key(Prompt prompt) =>
        prompt.PackageSid.Length > 0 ? prompt.PackageSid : prompt.Path;

    public void Offer(Prompt prompt)
    {
        var key = Key(prompt);
        TaskCompletionSource? notify = null;
        lock (_lock)
        {
            if (_dismissed.Contains(key))
            {
                return;
            }

            if (_pending.TryGetValue(key, out var existing))
            {
                // A repeat keeps First and counts the attempt but does not call Changed, so the
                // version stays put and waiters are not woken.
                _pending[key] = existing with
                {
                    Last = prompt.Last,
                    Attempts = existing.Attempts + 1,
                    RemoteAddress = prompt.RemoteAddress,
                    RemotePort = prompt.RemotePort,
                    Protocol = prompt.Protocol
                };
            }
            else if (_pending.Count < Limit)
            {
                _pending[key] = prompt;
                notify = Changed();
            }
        }

        // Completed outside the lock; asynchronous continuations keep woken waiters off this
        // thread.
        notify?.TrySetResult();
    }

    public Prompt? Find(string key)
    {
        lock (_lock)
        {
            return _pending.GetValueOrDefault(key);
        }
    }

    public Prompt[] Snapshot()
    {
        lock (_lock)
        {
            return [.. _pending.Values.OrderBy(prompt => prompt.First)];
        }
    }

    public async Task<PromptsResponse> WaitAsync(long since, TimeSpan timeout, CancellationToken token)
    {
        Task waiter;
        lock (_lock)
        {
            // A caller that is behind returns at once: since 3 with _version 5 returns
            // immediately. Since -1 always does, as _version starts at 0.
            if (_version != since) return Current(since);
            waiter = _changed.Task;
        }

        await Task.WhenAny(waiter, Task.Delay(timeout, token)).ConfigureAwait(false);
        // A timeout falls through and returns the unchanged state; cancellation ends the delay and
        // throws here.
        token.ThrowIfCancellationRequested();
        lock (_lock)
        {
            return Current(since);
        }
    }

    public void AddNews(NewProgram item)
    {
        TaskCompletionSource notify;
        lock (_lock)
        {
            notify = Changed();
            // Tagged with the bumped version, so a caller whose since is below it receives the
            // item; only the last 20 are kept.
            _news.Add((_version, item));
            if (_news.Count > 20)
            {
                _news.RemoveAt(0);
            }
        }

        notify.TrySetResult();
    }

    public void Dismiss(string key, bool later)
    {
        TaskCompletionSource? notify = null;
        lock (_lock)
        {
            if (_pending.Remove(key))
            {
                notify = Changed();
            }

            if (later)
            {
                // Later keeps the key out of Offer until Clear; without it the program can be
                // prompted again.
                _dismissed.Add(key);
            }
        }

        notify?.TrySetResult();
    }

    public void Clear()
    {
        TaskCompletionSource? notify = null;
        lock (_lock)
        {
            // Only pending prompts trigger a change; clearing just the dismissed set leaves the
            // version alone.
            if (_pending.Count > 0)
            {
                notify = Changed();
            }

            _pending.Clear();
            _dismissed.Clear();
        }

        notify?.TrySetResult();
    }

    /// <summary>
    /// Must run under the lock; it hands back the old source for the caller to complete after
    /// releasing the lock.
    /// </summary>
    private TaskCompletionSource Changed()
    {
        _version++;
        var notify = _changed;
        _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return notify;
    }

    /// <summary>
    /// A negative since gets prompts but no news.
    /// </summary>
    private PromptsResponse Current(long since) =>
        new(_version,
            [.. _pending.Values.OrderBy(prompt => prompt.First)],
            since < 0 ? [] : _news.Where(news => news.Version > since).Select(news => news.Program).ToArray());
}
