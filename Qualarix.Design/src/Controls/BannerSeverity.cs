namespace Qualarix.Design.Controls;

/// <summary>
/// 横幅的强调度, 决定图标与左侧色条的颜色.
/// </summary>
public enum BannerSeverity
{
    /// <summary>信息.</summary>
    Informational,
    /// <summary>成功.</summary>
    Success,
    /// <summary>警告.</summary>
    Warning,
    /// <summary>错误.</summary>
    Error,
}
