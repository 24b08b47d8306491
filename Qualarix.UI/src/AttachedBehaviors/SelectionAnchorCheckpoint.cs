namespace Qualarix.UI.AttachedBehaviors;

/// <summary>
/// Identifies a selection snapshot for one anchor-owned refresh.
/// </summary>
/// <param name="Owner">Receives or returns the relevant value.</param>
/// <param name="Version">Receives or returns the relevant value.</param>
internal readonly record struct SelectionAnchorCheckpoint(
    SelectionAnchorState Owner,
    long Version)
{
}
