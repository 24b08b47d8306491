using System.Globalization;

namespace Qualarix.Persistence;

/// <summary>创建或打开 SQLite 数据存储时使用的选项.</summary>
/// <remarks>
/// <see cref="Default"/> 为不使用密码.
/// </remarks>
public sealed record SqliteDataStoreOpenOptions
{
    /// <summary>共享的、不使用密码的默认选项.</summary>
    public static SqliteDataStoreOpenOptions Default { get; } = new();

    /// <summary>是否以只读方式访问数据库.</summary>
    public bool ReadOnly { get; init; }

    /// <summary>SQLCipher 数据库密码; null 表示不使用密码.</summary>
    public string? Password { get; init; }

    // 密码不出现在记录的 ToString 中: 默认打印会把它带到测试失败消息和日志里.
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // "***" hides even the password's length, while "null" still shows whether one is set.
        // Returning true tells ToString that members were written.
        builder.Append(CultureInfo.InvariantCulture,
            $"ReadOnly = {ReadOnly}, Password = {(Password is null ? "null" : "***")}");
        return true;
    }
}
