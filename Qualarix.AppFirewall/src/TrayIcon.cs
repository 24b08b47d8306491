/*
 * Wraps the Qualarix.Design.Windowing tray icon with a context menu built from TrayMenuItem
 * entries. Each entry's visibility and check mark are re-read from its callbacks every time the
 * menu opens. Clicking the icon calls open, a notification click calls whatever BalloonClicked
 * holds at that moment, and Dispose releases the inner icon.
 */
using System.Windows;
using System.Windows.Controls;

using Qualarix.Design.Windowing;

namespace Qualarix.AppFirewall;

internal sealed class TrayIcon : IDisposable
{
    private readonly Qualarix.Design.Windowing.TrayIcon _icon;
    /// <summary>
    /// Each entry is paired with its menu item so the Opened handler can re-evaluate its callbacks.
    /// </summary>
    private readonly (TrayMenuItem Item, MenuItem MenuItem)[] _items;

    public TrayIcon(string tip, Action open, params TrayMenuItem[] menu)
    {
        _items = menu.Select(item =>
        {
            MenuItem menuItem = new() { Header = item.Text };
            menuItem.Click += (_, _) => item.Action();
            return (item, menuItem);
        }).ToArray();
        ContextMenu contextMenu = new();
        foreach ((_, MenuItem item) in _items)
        {
            contextMenu.Items.Add(item);
        }
        contextMenu.Opened += (_, _) =>
        {
            foreach ((TrayMenuItem item, MenuItem menuItem) in _items)
            {
                // Only a Visible callback that returns false collapses the item; a null callback
                // leaves it visible. A null Checked callback leaves the item unchecked.
                menuItem.Visibility = item.Visible?.Invoke() == false ? Visibility.Collapsed : Visibility.Visible;
                menuItem.IsChecked = item.Checked?.Invoke() ?? false;
            }
        };
        _icon = new Qualarix.Design.Windowing.TrayIcon(tip, contextMenu);
        _icon.Click += (_, _) => open();
        // Reads BalloonClicked at click time, so it can be assigned after construction, as
        // TrayHost does.
        _icon.NotificationClicked += (_, _) => BalloonClicked?.Invoke();
        _icon.Show();
    }

    public Action? BalloonClicked { get; set; }

    public void ShowBalloon(string title, string text)
    {
        _icon.ShowNotification(title, text);
    }

    public void SetTip(string tip)
    {
        // Skips the assignment when the text is unchanged; Apply calls this after every status
        // reply.
        if (_icon.ToolTip != tip)
        {
            _icon.ToolTip = tip;
        }
    }

    public void Dispose()
    {
        _icon.Dispose();
    }
}
