/*
 * Reduces a tooltip value to plain text: a string passes through, a ToolTip whose Content is a
 * string yields that string, and anything else returns UnsetValue so the binding uses its fallback
 * or default value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Qualarix.Design.Controls;

/// <summary>
/// Tooltip 只显示文本. 把 ToolTip 的字符串 Content 解包成 string;
/// 同时放行直接传字符串的用法.
/// </summary>
public sealed class ToolTipTextConverter : IValueConverter
{
    public static ToolTipTextConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        switch (value)
        {
            case string text:
                return text;
            case ToolTip { Content: string nested }:
                return nested;
            default:
                // Covers null and ToolTips with non-string content as well.
                return DependencyProperty.UnsetValue;
        }
    }

    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
