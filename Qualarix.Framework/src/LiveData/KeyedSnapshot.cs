/*
 * Types shared by a keyed live-data store: a versioned read-only snapshot, an edit token with two
 * awaitable stages, and event arguments for diagnostics and failed edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Qualarix.Framework.LiveData;

/// <summary>消費者向けの不変スナップショット。Version で世代を判定する。</summary>
public sealed class KeyedSnapshot<TKey, T> where T : class
{
    internal KeyedSnapshot(long version, ImmutableDictionary<TKey, T> items)
    {
        Version = version;
        Items = items;
    }

    public long Version { get; }
    public ImmutableDictionary<TKey, T> Items { get; }
    /// <summary>
    /// Derived from Items, so it always matches the dictionary's size.
    /// </summary>
    public int Count => Items.Count;
}

/// <summary>呼び出し元が待てる編集トークン。適用済みと永続化済みを分けて通知する。</summary>
public sealed class StoreEdit
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Applied or Durable does not execute
    /// inline on the thread that completes the token.
    /// </summary>
    private readonly TaskCompletionSource _applied = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _durable = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal StoreEdit() { }

    /// <summary>メモリへの適用完了を待つ。</summary>
    public Task Applied => _applied.Task;

    /// <summary>永続化完了を待つ。</summary>
    public Task Durable => _durable.Task;

    /// <summary>
    /// TrySetResult makes repeated calls, or calls after Fail, no-ops instead of throwing.
    /// </summary>
    internal void SetApplied() => _applied.TrySetResult();
    internal void SetDurable() => _durable.TrySetResult();
    /// <summary>
    /// Applied completes successfully even on failure; only Durable carries the exception, and if
    /// Durable already finished the error is dropped.
    /// </summary>
    internal void Fail(Exception error)
    {
        _applied.TrySetResult();
        _durable.TrySetException(error);
    }
}

public sealed class KeyedStoreDiagnosticEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

/// <summary>編集の適用または永続化失敗。失敗した鍵を含む。</summary>
public sealed class StoreEditFailedEventArgs<TKey>(Exception error, IReadOnlyList<TKey> keys) : EventArgs
{
    public Exception Error { get; } = error;
    public IReadOnlyList<TKey> Keys { get; } = keys;
}
