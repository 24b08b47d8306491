/*
 * Holds one current value behind a lock and notifies subscribers synchronously on the thread that
 * calls Set, only when the comparer reports a change.
 */
using System.Collections.Immutable;

namespace Qualarix.Framework.LiveData;

/// <summary>
/// 单个可订阅的当前值。
/// </summary>
public sealed class ValueSource<T>(T initial, IEqualityComparer<T>? comparer = null) : IValueSource<T>
{
    private readonly IEqualityComparer<T> _comparer = comparer ?? EqualityComparer<T>.Default;
    private readonly Lock _gate = new();
    private T _value = initial;
    /// <summary>
    /// Copy-on-write array: Set reads the reference under the lock and invokes that snapshot
    /// outside it, so callbacks that subscribe or unsubscribe do not affect the running loop.
    /// </summary>
    private Action[] _subscribers = [];

    public T Value
    {
        get
        {
            lock (_gate)
                return _value;
        }
    }

    public IDisposable Subscribe(Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        lock (_gate)
            _subscribers = [.. _subscribers, onChanged];
        return new Subscription(this, onChanged);
    }

    public bool Set(T value)
    {
        Action[] subscribers;
        lock (_gate)
        {
            if (_comparer.Equals(_value, value))
                return false;
            _value = value;
            subscribers = _subscribers;
        }
        foreach (var subscriber in subscribers)
            subscriber();
        return true;
    }

    private void Unsubscribe(Action onChanged)
    {
        lock (_gate)
        {
            // Only the first matching delegate is removed, so a delegate subscribed twice needs
            // both subscriptions disposed.
            var index = Array.IndexOf(_subscribers, onChanged);
            if (index >= 0)
                _subscribers = [.. _subscribers[..index], .. _subscribers[(index + 1)..]];
        }
    }

    private sealed class Subscription(ValueSource<T> owner, Action onChanged) : IDisposable
    {
        /// <summary>
        /// The exchange makes Dispose act once; later calls find null and do nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref owner, null!)?.Unsubscribe(onChanged);
    }
}
