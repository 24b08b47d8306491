namespace Qualarix.UI.AttachedBehaviors;

/// <summary>
/// Decides how a direct selection gesture is written back to the shared collection.
/// </summary>
internal static class SelectionSynchronizationInputPolicy
{
    /// <summary>
    /// A plain click or key press selects anew, so the collection becomes the control's whole
    /// selection. Ctrl toggles and Shift extends, which only add or remove what the gesture
    /// changed and keep items selected in the other ListBoxes.
    /// </summary>
    public static bool ShouldReplaceSharedSelection(bool writeBackEnabled, bool ctrl, bool shift) =>
        writeBackEnabled && !ctrl && !shift;
}
