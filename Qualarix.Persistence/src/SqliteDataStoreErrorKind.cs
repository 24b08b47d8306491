namespace Qualarix.Persistence;

/// <summary><see cref="SqliteDataStoreException"/> 的失败种类.</summary>
public enum SqliteDataStoreErrorKind
{
    /// <summary>只读打开时数据库文件不存在.</summary>
    MissingDatabase,

    /// <summary>application_id 属于别的产品.</summary>
    ForeignDatabase,

    /// <summary>user_version 比当前定义新.</summary>
    FutureVersion,

    /// <summary>只读打开的库未初始化或不在当前版本.</summary>
    VersionMismatch,

    /// <summary>迁移失败, 已回滚.</summary>
    MigrationFailed
}
