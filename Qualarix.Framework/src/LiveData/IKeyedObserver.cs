namespace Qualarix.Framework.LiveData;

/// <summary>
/// Receives keyed snapshots and keyed delta notifications.
/// </summary>
/// <typeparam name="TKey">The key type.</typeparam>
/// <typeparam name="T">The value type.</typeparam>
public interface IKeyedObserver<TKey, T>
    where T : class
{
    /// <summary>
    /// Replaces all state held by the observer with the given snapshot.
    /// </summary>
    void OnReset(KeyedSnapshot<TKey, T> snapshot);

    /// <summary>
    /// Receives the snapshot after the changes were applied, so the changes lead from the previous
    /// snapshot to this one.
    /// </summary>
    void OnChanged(
        KeyedSnapshot<TKey, T> snapshot,
        IReadOnlyList<KeyChange<TKey, T>> changes);
}
