namespace Qualarix.Framework;

/// <summary>
/// Optional capability for collections that can coalesce change notifications during an operation.
/// </summary>
public interface IDeferCollectionNotifications
{
	/// <summary>
	/// Defers change notifications until the returned scope is disposed.
	/// </summary>
	IDisposable DeferNotifications();
}
