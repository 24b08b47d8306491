/*
 * Multi-binding converter that decides, for each side, whether a GridSplitter's accent line is
 * drawn: it resolves the splitter's actual resize direction and compares it with the side named by
 * the converter parameter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Qualarix.Design.Controls;

/// <summary>
/// 分割器色条的可见性: 只有命中 GridSplitter 自己的那一侧才显示, 避免同一 splitter 画出两条.
/// 方向为 Auto 时按 GridSplitter 自身的规则推断实际拖拽方向.
/// </summary>
public sealed class GridSplitterLineConverter : IMultiValueConverter
{
    public static GridSplitterLineConverter Instance { get; } = new();

    public static GridResizeDirection Resolve(GridResizeDirection direction,
        HorizontalAlignment horizontal, VerticalAlignment vertical, double width, double height)
    {
        // Explicit direction wins; otherwise a non-stretched horizontal alignment means columns,
        // then a non-stretched vertical one means rows, and with both stretched the thinner size
        // decides, e.g. width 5 and height 300 give Columns, and equal sizes also give Columns.
        if (direction != GridResizeDirection.Auto)
        {
            return direction;
        }

        if (horizontal != HorizontalAlignment.Stretch)
        {
            return GridResizeDirection.Columns;
        }

        if (vertical != VerticalAlignment.Stretch)
        {
            return GridResizeDirection.Rows;
        }

        return width <= height ? GridResizeDirection.Columns : GridResizeDirection.Rows;
    }

    public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Length < 5
            || values[0] is not GridResizeDirection direction
            || values[1] is not HorizontalAlignment horizontal
            || values[2] is not VerticalAlignment vertical
            || values[3] is not double width
            || values[4] is not double height)
        {
            // Too few or mistyped inputs, e.g. an unset binding, give NaN, the same result as a
            // non-matching side.
            return double.NaN;
        }

        var resolved = Resolve(direction, horizontal, vertical, width, height);
        // Only the exact string "Height" selects rows; any other or absent parameter selects
        // columns.
        var sides = parameter is string marker && marker == nameof(GridSplitter.Height)
            ? GridResizeDirection.Rows   // 高度 splitter: 色条横放在左右两侧
            : GridResizeDirection.Columns; // 宽度 splitter: 色条竖放在上下两侧

        return resolved == sides ? 1.0 : double.NaN;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
