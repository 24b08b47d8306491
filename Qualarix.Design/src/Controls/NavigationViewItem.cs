/*
 * A navigation list item with an optional Symbol icon, whose changes are forwarded to
 * Assist.SetSymbol on the item itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace Qualarix.Design.Controls;

public class NavigationViewItem : ListBoxItem
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(Symbol?),
            typeof(NavigationViewItem),
            new PropertyMetadata(null, OnIconChanged));

    static NavigationViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(NavigationViewItem),
            new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
    }

    public Symbol? Icon
    {
        get => (Symbol?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Null is forwarded too, so clearing Icon also clears the symbol set through Assist.
        Assist.SetSymbol(d, (Symbol?)e.NewValue);
    }
}
