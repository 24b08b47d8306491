namespace Qualarix.Framework.LiveData;

/// <summary>
/// Provides optional fast lookup support for keyed lists.
/// </summary>
public interface IListIndex<in TKey, T>
{
	/// <summary>
	/// Finds the zero-based index for a key in a list.
	/// </summary>
	int? IndexOf(SparseList<T> list, TKey key, T hint);
}
