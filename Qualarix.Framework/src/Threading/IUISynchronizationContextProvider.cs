namespace Qualarix.Framework.Threading;

/// <summary>
/// Provides access to the application UI synchronization context.
/// </summary>
public interface IUISynchronizationContextProvider
{
	/// <summary>
	/// Gets the synchronization context used for UI work.
	/// </summary>
	SynchronizationContext Context { get; }
}
