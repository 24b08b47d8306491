namespace Qualarix.Persistence;

/// <summary><see cref="JsonDocumentStore{T}.Load"/> 的结果种类.</summary>
public enum JsonDocumentLoadStatus
{
    /// <summary>文件已读入.</summary>
    Loaded,

    /// <summary>文件不存在, 使用默认文档.</summary>
    MissingDefault,

    /// <summary>文件损坏, 已移到隔离路径, 使用默认文档.</summary>
    Quarantined,

    /// <summary>文件来自更新的版本, 未改动; 本会话使用默认文档且拒绝保存.</summary>
    WriteProtected
}
