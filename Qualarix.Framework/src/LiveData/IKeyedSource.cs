namespace Qualarix.Framework.LiveData;

/// <summary>
/// Provides an immutable current snapshot and snapshot-consistent keyed notifications.
/// </summary>
/// <typeparam name="TKey">The key type.</typeparam>
/// <typeparam name="T">The value type.</typeparam>
public interface IKeyedSource<TKey, T>
    where T : class
{
    /// <summary>
    /// Notifications received after reading this stay consistent with it.
    /// </summary>
    KeyedSnapshot<TKey, T> Current { get; }

    /// <summary>
    /// Disposing the returned handle ends the subscription.
    /// </summary>
    IDisposable Subscribe(IKeyedObserver<TKey, T> observer);
}
