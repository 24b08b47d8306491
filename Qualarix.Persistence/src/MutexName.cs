namespace Qualarix.Persistence;

/// <summary>进程实例互斥体名称的公共派生入口。</summary>
/// <remarks>Mutex 与 IPC 管道同属「同一产品实例」的进程级隔离, 故派生规则一致, 统一为带当前用户作用域的本地名（单机工具本身不涉及跨主机）, 防止同机多账号共存时跨用户连到对方 Mutex 而误报实例已运行。</remarks>
public static class MutexName
{
    /// <summary>创建带当前用户作用域的完整本地 Mutex 名。</summary>
    public static string Create(string productType, string role, int protocolVersion)
        => LocalPipeName.Create(productType, role, protocolVersion);

    /// <summary>创建不含版本与用户作用域的通用 Mutex 身份前缀。</summary>
    public static string CreatePrefix(string productType, string role)
        => LocalPipeName.CreatePrefix(productType, role);
}
