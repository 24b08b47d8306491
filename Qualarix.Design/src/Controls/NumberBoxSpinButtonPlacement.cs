namespace Qualarix.Design.Controls;

/// <summary>
/// 数字输入框旋转按钮的放置方式.
/// </summary>
public enum NumberBoxSpinButtonPlacement
{
    /// <summary>
    /// 单独放置, 旋转按钮放置在文本框的右侧.
    /// </summary>
    Inline,
    /// <summary>
    /// 旋转按钮堆叠在一起, 放置在文本框的右侧.
    /// </summary>
    Stacked,
}
