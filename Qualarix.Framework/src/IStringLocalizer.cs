namespace Qualarix.Framework;

/// <summary>
/// Retrieves localized string resources.
/// </summary>
public interface IStringLocalizer
{
	/// <summary>
	/// Gets the specified string resource.
	/// </summary>
	string this[string key] { get; }
}
