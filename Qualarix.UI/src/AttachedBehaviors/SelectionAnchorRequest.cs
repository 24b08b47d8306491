namespace Qualarix.UI.AttachedBehaviors;

/// <summary>
/// Identifies one asynchronously applied anchor request for one selection owner.
/// </summary>
/// <param name="Owner">Receives or returns the relevant value.</param>
/// <param name="Item">Receives or returns the relevant value.</param>
/// <param name="Version">Receives or returns the relevant value.</param>
internal readonly record struct SelectionAnchorRequest(
    SelectionAnchorState Owner,
    object? Item,
    long Version)
{
}
