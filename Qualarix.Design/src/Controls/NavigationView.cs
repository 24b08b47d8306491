/*
 * Provides a navigation shell with a header, a collapsible pane and two lists (menu and footer)
 * that share one SelectedItem. The template supplies both lists. OnApplyTemplate hooks their
 * selection events and pushes the current SelectedItem into them. A click in either list writes
 * SelectedItem. The property-changed callback then re-syncs both lists, so only the list
 * containing the item keeps a selection, and it raises SelectionChanged. A _syncing flag stops
 * list events fired during that push from writing back.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Qualarix.Design.Controls;

/// <summary>
/// This carries the new SelectedItem value to SelectionChanged handlers. It may be null when the
/// selection is cleared.
/// </summary>
public sealed class NavigationViewSelectionChangedEventArgs(object? selectedItem)
    : EventArgs
{
    public object? SelectedItem { get; } = selectedItem;
}

[ContentProperty(nameof(Content))]
[TemplatePart(Name = MenuPartName, Type = typeof(ListBox))]
[TemplatePart(Name = FooterPartName, Type = typeof(ListBox))]
public class NavigationView : ContentControl
{
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(
            nameof(Header),
            typeof(object),
            typeof(NavigationView),
            new PropertyMetadata(null));

    public static readonly DependencyProperty IsPaneOpenProperty =
        DependencyProperty.Register(
            nameof(IsPaneOpen),
            typeof(bool),
            typeof(NavigationView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// The default is 320 device-independent units.
    /// </summary>
    public static readonly DependencyProperty OpenPaneLengthProperty =
        DependencyProperty.Register(
            nameof(OpenPaneLength),
            typeof(double),
            typeof(NavigationView),
            new PropertyMetadata(320d));

    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(
            nameof(SelectedItem),
            typeof(object),
            typeof(NavigationView),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedItemChanged));

    public static readonly DependencyProperty PaneFooterProperty =
        DependencyProperty.Register(
            nameof(PaneFooter),
            typeof(object),
            typeof(NavigationView),
            new PropertyMetadata(null));

    private const string MenuPartName = "PART_Menu";
    private const string FooterPartName = "PART_Footer";

    private ListBox? _menu;
    private ListBox? _footer;
    private bool _syncing;

    public event NavigationViewSelectionChangedCallback? SelectionChanged;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(NavigationView),
            new FrameworkPropertyMetadata(typeof(NavigationView)));
        // The view itself is not a tab stop. Focus goes to its lists and content.
        FocusableProperty.OverrideMetadata(
            typeof(NavigationView),
            new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// These collections are exposed for markup and the template. This class never reads them
    /// directly; syncing checks each list's own Items.
    /// </summary>
    public ObservableCollection<object> MenuItems { get; } = new();

    public ObservableCollection<object> FooterMenuItems { get; } = new();

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    public double OpenPaneLength
    {
        get => (double)GetValue(OpenPaneLengthProperty);
        set => SetValue(OpenPaneLengthProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public object? PaneFooter
    {
        get => GetValue(PaneFooterProperty);
        set => SetValue(PaneFooterProperty, value);
    }

    public override void OnApplyTemplate()
    {
        // Handlers on the previous template's lists are removed before the parts are fetched
        // again. Without this, re-templating would leave stale lists still writing SelectedItem.
        if (_menu is not null) {
            _menu.SelectionChanged -= OnListSelectionChanged;
        }

        if (_footer is not null) {
            _footer.SelectionChanged -= OnListSelectionChanged;
        }

        base.OnApplyTemplate();

        _menu = GetTemplateChild(MenuPartName) as ListBox;
        _footer = GetTemplateChild(FooterPartName) as ListBox;

        foreach (var list in new[] { _menu, _footer }) {
            if (list is not null) {
                list.SelectionChanged += OnListSelectionChanged;
            }
        }

        // Syncing here applies a SelectedItem that was set before the template existed.
        SyncListsToSelectedItem();
    }

    private static void OnSelectedItemChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        var view = (NavigationView)d;
        view.SyncListsToSelectedItem();
        // The event fires after both lists are synced, so handlers see consistent list state. Each
        // list change caused by SelectedItem also passes through OnListSelectionChanged, but is
        // ignored there while _syncing is true.
        view.SelectionChanged?.Invoke(view, new NavigationViewSelectionChangedEventArgs(e.NewValue));
    }

    private void SyncListsToSelectedItem()
    {
        if (_syncing) {
            return;
        }

        _syncing = true;
        try {
            foreach (var list in new[] { _menu, _footer }) {
                if (list is not null) {
                    // A list shows the item only if it contains it, and otherwise clears its
                    // selection. For example, selecting a footer item leaves the menu list with no
                    // selection.
                    list.SelectedItem = list.Items.Contains(SelectedItem) ? SelectedItem : null;
                }
            }
        }
        finally {
            _syncing = false;
        }
    }

    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection stays single across the Menu and Footer lists: an item in one
        // list is a selection for both.
        e.Handled = true;
        // Events raised while syncing are ignored, as are deselections that leave a list empty.
        // Clearing one list therefore never clears the shared SelectedItem.
        if (_syncing || sender is not Selector { SelectedItem: { } selectedItem }) {
            return;
        }

        // SetCurrentValue keeps any binding on SelectedItem in place, where SetValue would replace
        // it with a local value.
        SetCurrentValue(SelectedItemProperty, selectedItem);
    }
}
