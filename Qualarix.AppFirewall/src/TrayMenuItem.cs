using System;

namespace Qualarix.AppFirewall;

/// <summary>Represents an item in the tray context menu. Supports conditional visibility and checked state for live updates.</summary>
/// <param name="Text">The menu item text.</param>
/// <param name="Action">The action to execute when clicked.</param>
/// <param name="Visible">Whether the item is visible. <see langword="null"/> means always visible.</param>
/// <param name="Checked">Whether the item is checked. <see langword="null"/> means no checkmark. Evaluated live when the menu opens.</param>
internal sealed record TrayMenuItem(string Text, Action Action, Func<bool>? Visible = null, Func<bool>? Checked = null);
