/*
 * Connects the template's caption buttons to the window that hosts the bar. The window is found on
 * Loaded and released on Unloaded, so the StateChanged subscription ends when the bar leaves the
 * visual tree. UpdateButtons recomputes visibility, enabled state, glyph and tooltip whenever the
 * template is applied, the Back flag changes, pane toggle handlers come or go, or the window state
 * changes. Presses that reach the bar itself drag the window, a double click toggles maximize, and
 * a right click opens the system menu.
 */
namespace Qualarix.Design.Windowing;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

/// <summary>
/// The title bar of a chromeless window: the window title on a drag area, an optional Back button,
/// a pane toggle shown while someone listens for it, and minimize, maximize or restore, and close
/// buttons with the tooltips Windows itself uses.
/// </summary>
[TemplatePart(Name = BackButtonPartName, Type = typeof(ButtonBase))]
[TemplatePart(Name = PaneToggleButtonPartName, Type = typeof(ButtonBase))]
[TemplatePart(Name = MinimizeButtonPartName, Type = typeof(ButtonBase))]
[TemplatePart(Name = MaximizeButtonPartName, Type = typeof(ButtonBase))]
[TemplatePart(Name = CloseButtonPartName, Type = typeof(ButtonBase))]
public class TitleBar : Control
{
    /// <summary>
    /// The change callback reruns UpdateButtons, so the Back button shows or hides as soon as the
    /// flag is set.
    /// </summary>
    public static readonly DependencyProperty IsBackButtonVisibleProperty =
        DependencyProperty.Register(
            nameof(IsBackButtonVisible),
            typeof(bool),
            typeof(TitleBar),
            new PropertyMetadata(false, (d, _) => ((TitleBar)d).UpdateButtons()));

    private const string BackButtonPartName = "PART_BackButton";
    private const string PaneToggleButtonPartName = "PART_PaneToggleButton";
    private const string MinimizeButtonPartName = "PART_MinimizeButton";
    private const string MaximizeButtonPartName = "PART_MaximizeButton";
    private const string CloseButtonPartName = "PART_CloseButton";
    private const string MaximizeGlyph = "\uE922";
    private const string RestoreGlyph = "\uE923";

    private ButtonBase? _back;
    private ButtonBase? _paneToggle;
    private ButtonBase? _minimize;
    private ButtonBase? _maximize;
    private ButtonBase? _close;
    private Window? _window;
    /// <summary>
    /// Backing delegate for PaneToggleRequested; whether it is null decides if the toggle is shown.
    /// </summary>
    private RoutedEventHandler? _paneToggleRequested;

    static TitleBar() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));

    public TitleBar()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public event RoutedEventHandler? BackRequested;

    /// <summary>
    /// The pane toggle button is shown only while this has a handler, so a window without a pane
    /// has none.
    /// </summary>
    public event RoutedEventHandler? PaneToggleRequested
    {
        add
        {
            _paneToggleRequested += value;
            UpdateButtons();
        }
        remove
        {
            _paneToggleRequested -= value;
            UpdateButtons();
        }
    }

    public bool IsBackButtonVisible
    {
        get => (bool)GetValue(IsBackButtonVisibleProperty);
        set => SetValue(IsBackButtonVisibleProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Each template part is rebound on every template application; a part missing from the
        // template leaves its field null, which every later use checks.
        _back = Hook(_back, BackButtonPartName, OnBackClick);
        _paneToggle = Hook(_paneToggle, PaneToggleButtonPartName, OnPaneToggleClick);
        _minimize = Hook(_minimize, MinimizeButtonPartName, OnMinimizeClick);
        _maximize = Hook(_maximize, MaximizeButtonPartName, OnMaximizeClick);
        _close = Hook(_close, CloseButtonPartName, OnCloseClick);
        UpdateButtons();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // The buttons handle their own presses, so this sees only presses on the drag area.
        if (_window is null || e.Handled) return;
        // The press is marked handled before either branch, so outer elements never see a drag or
        // double click on the bar.
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            // A double click on a window that cannot resize does nothing and does not start a
            // drag.
            if (CanResize(_window)) ToggleMaximize(_window);
            return;
        }

        // DragMove needs the left button held, which is true inside this handler.
        _window.DragMove();
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        if (_window is null || e.Handled) return;
        e.Handled = true;
        // The system menu takes a position in screen units relative to the window's own origin.
        var point = e.GetPosition(_window);
        SystemCommands.ShowSystemMenu(_window, _window.WindowState == WindowState.Maximized
            ? point
            : new Point(_window.Left + point.X, _window.Top + point.Y));
    }

    private ButtonBase? Hook(ButtonBase? previous, string name, RoutedEventHandler handler)
    {
        // Unhooking from the previous part stops a replaced template's button from still raising
        // events.
        if (previous is not null) previous.Click -= handler;
        var button = GetTemplateChild(name) as ButtonBase;
        if (button is not null) button.Click += handler;
        return button;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Null while the bar is not inside a Window; the caption buttons then do nothing.
        _window = Window.GetWindow(this);
        if (_window is not null) _window.StateChanged += OnWindowStateChanged;
        UpdateButtons();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing here lets the window release the bar once it is unloaded.
        if (_window is not null) _window.StateChanged -= OnWindowStateChanged;
        _window = null;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e) => UpdateButtons();

    /// <summary>
    /// Raised as a plain event with new RoutedEventArgs, not routed through the tree.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, new RoutedEventArgs());

    private void OnPaneToggleClick(object sender, RoutedEventArgs e) => _paneToggleRequested?.Invoke(this, new RoutedEventArgs());

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        if (_window is not null) SystemCommands.MinimizeWindow(_window);
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        if (_window is not null) ToggleMaximize(_window);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (_window is not null) SystemCommands.CloseWindow(_window);
    }

    private static bool CanResize(Window window) =>
        window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;

    private static void ToggleMaximize(Window window)
    {
        if (window.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(window);
        else SystemCommands.MaximizeWindow(window);
    }

    /// <summary>
    /// Before Loaded, _window is null, so the bar assumes CanResize and not maximized. Example: for
    /// CanMinimize both buttons show, and maximize is disabled.
    /// </summary>
    private void UpdateButtons()
    {
        SetVisible(_back, IsBackButtonVisible);
        SetVisible(_paneToggle, _paneToggleRequested is not null);
        // Windows hides both buttons of a NoResize window and disables maximize of CanMinimize.
        var resizeMode = _window?.ResizeMode ?? ResizeMode.CanResize;
        SetVisible(_minimize, resizeMode != ResizeMode.NoResize);
        SetVisible(_maximize, resizeMode != ResizeMode.NoResize);
        // Nothing below applies without a maximize part.
        if (_maximize is null) return;
        _maximize.IsEnabled = resizeMode != ResizeMode.CanMinimize;
        // One flag drives both the glyph and the tooltip, so they always agree.
        var maximized = _window?.WindowState == WindowState.Maximized;
        _maximize.Content = maximized ? RestoreGlyph : MaximizeGlyph;
        _maximize.ToolTip = maximized ? SystemCaptionText.Restore : SystemCaptionText.Maximize;
    }

    private static void SetVisible(UIElement? element, bool visible)
    {
        if (element is not null) element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
