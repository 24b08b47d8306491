namespace Qualarix.Design.Windowing;

using System;
using System.Windows.Controls;
using H.NotifyIcon;

/// <summary>
/// An icon in the Windows notification area with the program's own icon, a tooltip, a context
/// menu on right click and balloon notifications. Dispose removes it.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly TaskbarIcon _icon;

    public TrayIcon(string toolTip, ContextMenu menu)
    {
        _icon = new TaskbarIcon
        {
            ToolTipText = toolTip,
            ContextMenu = menu,
            // Without this a left click waits out the double-click time before it is reported.
            NoLeftClickDelay = true,
        };
        var icon = WindowIconExtensions.LoadModuleIcon(
            Interop.User32.GetSystemMetrics(Interop.User32.SmallIconWidthMetric));
        if (icon != 0) _icon.Icon = System.Drawing.Icon.FromHandle(icon);
        _icon.TrayLeftMouseUp += (_, _) => Click?.Invoke(this, EventArgs.Empty);
        _icon.TrayBalloonTipClicked += (_, _) => NotificationClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A left click on the icon.
    /// </summary>
    public event EventHandler? Click;

    /// <summary>
    /// A click on a notification this icon showed.
    /// </summary>
    public event EventHandler? NotificationClicked;

    public string ToolTip
    {
        get => _icon.ToolTipText;
        set => _icon.ToolTipText = value;
    }

    /// <summary>
    /// Puts the icon in the notification area. It is not part of any window, so it is created here
    /// rather than on load; efficiency mode stays off so the process keeps its normal priority.
    /// </summary>
    public void Show() => _icon.ForceCreate(enablesEfficiencyMode: false);

    public void ShowNotification(string title, string text) => _icon.ShowNotification(title, text);

    public void Dispose() => _icon.Dispose();
}
