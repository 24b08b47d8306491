using System.ComponentModel;

namespace Qualarix.Design.Controls;

/// <summary>
/// 参与树形列表绑定的节点.
/// </summary>
/// <remarks>
/// 业务对象应自行实现本接口. 这里不内置通用视图模型, 因为节点上会绑定各自的业务属性.
/// </remarks>
public interface ITreeListNode : INotifyPropertyChanged
{
    /// <summary>获取子节点.</summary>
    /// <remarks>
    /// 建议使用长期存在的只读集合. 为集合实例替换而触发的
    /// <see cref="INotifyPropertyChanged.PropertyChanged"/> 不会展开节点,
    /// 可在展开前原地添加子节点, 或直接引发
    /// <see cref="ITreeListNode.IsExpanded"/> 的变更事件.
    /// </remarks>
    IReadOnlyList<ITreeListNode> Children { get; }

    /// <summary>获取是否有子节点.</summary>
    bool HasChildren { get; }

    /// <summary>获取或设置是否已展开.</summary>
    bool IsExpanded { get; set; }
}
