/*
 * One-way multi-binding converter for the popup's end-aligned offset, e.g. a 200-wide menu under
 * an 80-wide button gives 120, and a narrower menu gives a negative offset such as 60 − 80 = −20.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Qualarix.Design.Controls;

/// <summary>
/// 弹出层末端对齐的偏移: 偏移 = 菜单长度 - 按钮长度。
/// 参数不是两个 double 时返回 0。
/// </summary>
public sealed class EndAlignedPopupOffsetConverter : IMultiValueConverter
{
    public static EndAlignedPopupOffsetConverter Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        values is { Length: 2 } && values[0] is double panel && values[1] is double host ? panel - host : 0d;

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
