/*
 * Declares a record struct pairing a key with an old and a new value, and an options record whose
 * members are all optional init-only settings.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Qualarix.Framework.LiveData;

/// <summary>
/// T is constrained to reference types, so Old and New can each be null.
/// </summary>
public readonly record struct KeyChange<TKey, T>(TKey Key, T? Old, T? New)
    where T : class;

public sealed record KeyedStoreOptions<TKey, T, TOp>
    where T : class
{
	public Func<IReadOnlyList<TOp>, CancellationToken, Task>? Persist { get; init; }
	public WriteBehindOptions<TOp>? Write { get; init; }
	/// <summary>
	/// Left out of an object initializer, this stays true rather than false.
	/// </summary>
	public bool ConfirmOnPersist { get; init; } = true;
	public IEqualityComparer<TKey>? KeyComparer { get; init; }
	public IEqualityComparer<T>? ValueComparer { get; init; }
}
