namespace Qualarix.Design.Controls;

/// <summary>
/// 文件选择面板的选择类型.
/// </summary>
public enum FilePanelSelection
{
    /// <summary>文件和文件夹都可以选择.</summary>
    FilesAndFolders,
    /// <summary>只能选择文件.</summary>
    Files,
    /// <summary>只能选择文件夹.</summary>
    Folders,
}
