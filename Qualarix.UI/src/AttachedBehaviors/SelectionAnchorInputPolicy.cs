namespace Qualarix.UI.AttachedBehaviors;

/// <summary>
/// Decides whether a click or key press moves the shared anchor.
/// </summary>
internal static class SelectionAnchorInputPolicy
{
    /// <summary>
    /// A Shift gesture extends from the existing anchor, so only an unshifted gesture with
    /// write-back on may move it.
    /// </summary>
    public static bool CanCommit(bool writeBackEnabled, bool shift) => writeBackEnabled && !shift;
}
