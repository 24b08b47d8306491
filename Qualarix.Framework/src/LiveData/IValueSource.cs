namespace Qualarix.Framework.LiveData;

/// <summary>
/// Provides a current value and change notifications consistent with that value.
/// </summary>
public interface IValueSource<out T>
{
	T Value { get; }

	/// <summary>
	/// The callback carries no value, so handlers read Value again.
	/// </summary>
	IDisposable Subscribe(Action onChanged);
}
