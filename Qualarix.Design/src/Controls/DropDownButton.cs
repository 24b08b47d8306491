using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Qualarix.Design.Controls;

/// <summary>
/// Defines a button that exposes an active state and optionally anchors a dropdown menu.
/// </summary>
public class DropDownButton : Button
{
    /// <summary>
    /// Identifies the <see cref="IsActive"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive),
        typeof(bool),
        typeof(DropDownButton),
        new PropertyMetadata(false));

    private const string MenuAnchorPartName = "PART_MenuAnchor";

    static DropDownButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(DropDownButton),
            new FrameworkPropertyMetadata(typeof(DropDownButton)));

        // The menu opens on click, so the default right-click context menu behaviour is disabled.
        ContextMenuService.IsEnabledProperty.OverrideMetadata(
            typeof(DropDownButton),
            new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Gets or sets whether the button is active.
    /// </summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    internal bool IsMenuOpen => ContextMenu != null && ContextMenu.IsOpen;

    /// <summary>
    /// Opens the assigned context menu after the button activates.
    /// </summary>
    protected override void OnClick()
    {
        // Click handlers and the command run before the menu opens.
        base.OnClick();
        OpenMenu();
    }

    /// <summary>
    /// Opens the assigned context menu when it is not already open.
    /// </summary>
    internal void OpenMenu()
    {
        ContextMenu? contextMenu = ContextMenu;
        // Returning when already open keeps a second Closed handler and a duplicate Expanded event
        // from being added.
        if (contextMenu == null || contextMenu.IsOpen)
        {
            return;
        }

        // Anchors to the template part when present, otherwise to the button, including before the
        // template is applied.
        contextMenu.PlacementTarget = GetTemplateChild(MenuAnchorPartName) as UIElement ?? this;

        // Bottom is only a default; a Placement set locally on the menu is kept.
        if (contextMenu.ReadLocalValue(ContextMenu.PlacementProperty) == DependencyProperty.UnsetValue)
        {
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        }

        // Subscribe before opening; Menu_Closed unsubscribes itself, so each open attaches exactly
        // one handler however the menu later closes.
        contextMenu.Closed += Menu_Closed;
        contextMenu.IsOpen = true;
        RaiseExpandCollapseChanged(ExpandCollapseState.Collapsed, ExpandCollapseState.Expanded);
    }

    /// <summary>
    /// Closes the assigned context menu when it is open.
    /// </summary>
    internal void CloseMenu()
    {
        ContextMenu? contextMenu = ContextMenu;
        if (contextMenu != null && contextMenu.IsOpen)
        {
            // Closing here raises Closed, which reports the collapse.
            contextMenu.IsOpen = false;
        }
    }

    private void Menu_Closed(object sender, RoutedEventArgs e)
    {
        ((ContextMenu)sender).Closed -= Menu_Closed;
        RaiseExpandCollapseChanged(ExpandCollapseState.Expanded, ExpandCollapseState.Collapsed);
    }

    private void RaiseExpandCollapseChanged(ExpandCollapseState oldState, ExpandCollapseState newState)
    {
        // FromElement does not create a peer, so no event is raised until automation has requested
        // one.
        if (UIElementAutomationPeer.FromElement(this) is DropDownButtonAutomationPeer peer)
        {
            peer.RaisePropertyChangedEvent(
                ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
                oldState,
                newState);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new DropDownButtonAutomationPeer(this);
    }
}
