/*
 * Exposes a DropDownButton to UI Automation as a button that can also expand and collapse, reading
 * its state from IsMenuOpen and passing Expand and Collapse to OpenMenu and CloseMenu.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;

namespace Qualarix.Design.Controls;

/// <summary>
/// DropDownButton 的自动化对等体, 提供展开/收起模式。
/// </summary>
public sealed class DropDownButtonAutomationPeer(DropDownButton owner)
    : ButtonAutomationPeer(owner), IExpandCollapseProvider
{
    public ExpandCollapseState ExpandCollapseState =>
        ((DropDownButton)Owner).IsMenuOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    /// <summary>
    /// Answers the ExpandCollapse request itself; every other pattern, such as Invoke, comes from
    /// the button peer.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
    {
        PatternInterface.ExpandCollapse => this,
        _ => base.GetPattern(patternInterface),
    };

    public void Expand() => ((DropDownButton)Owner).OpenMenu();

    public void Collapse() => ((DropDownButton)Owner).CloseMenu();
}
