using System.Windows;
using System.Windows.Controls;

namespace Qualarix.Design.Controls;

/// <summary>
/// <see cref="Dialog"/> 上被点击按钮的角色.
/// </summary>
public enum DialogButton
{
    /// <summary>未选择任何按钮.</summary>
    None,
    /// <summary>主操作按钮.</summary>
    Primary,
    /// <summary>次操作按钮.</summary>
    Secondary,
    /// <summary>关闭按钮.</summary>
    Close,
}

/// <summary>
/// 消息对话框的返回值.
/// </summary>
public enum DialogChoice
{
    /// <summary>未作出选择 (拒绝/关闭).</summary>
    None,
    /// <summary>主按钮.</summary>
    Primary,
    /// <summary>次按钮.</summary>
    Secondary,
}
