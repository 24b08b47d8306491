using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Qualarix.Persistence;

/// <summary>本地 IPC 管道名（具体管道名, 含用户作用域）的公共派生入口。</summary>
/// <remarks>用户作用域为当前用户派生的确定性单元, 防止同机多用户 / 多账号共存时跨用户连到对方同名管道、误报 PeerMismatch。</remarks>
public static class LocalPipeName
{
    /// <summary>用户作用域串的固定字符数, 保证管道名长度稳定。</summary>
    public const int UserScopeTokenLength = 16;

    /// <summary>
    /// ExecutionAndPublication runs the factory once even under concurrent first access, so every
    /// caller in the process sees the same token; a throw from CreateUserScopeToken is cached and
    /// rethrown on each later access.
    /// </summary>
    private static readonly Lazy<string> LazyUserScopeToken = new(CreateUserScopeToken, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>当前用户作用域串, 在每个进程生命周期内只派生一次（用户身份在进程生命周期内不变）。</summary>
    public static string CurrentUserScopeToken => LazyUserScopeToken.Value;

    /// <summary>创建带当前用户作用域的完整本地 IPC 管道名。</summary>
    /// <param name="productType">稳定的产品类型片段, 例如 QualarixCapture 或 QualarixSelfDestroy（PascalCase）。</param>
    /// <param name="role">稳定的身份片段, 例如 Host 或 Recording（PascalCase）。</param>
    /// <param name="protocolVersion">协议版本号；升级时递增以避免版本串扰。</param>
    public static string Create(string productType, string role, int protocolVersion)
        => CreateForUserScope(productType, role, protocolVersion, CurrentUserScopeToken);

    /// <summary>创建 PeerMismatch 检测要上报给客户端的通用身份前缀（连到的服务是否为同一产品类型与角色）。</summary>
    /// <remarks>只含 Qualarix.{productType}.{role} 前缀, 不带版本与用户作用域：客户端需要借此识别「同产品类型但版本作用域不同」的对端（用户作用域或协议版本差异）。</remarks>
    public static string CreatePrefix(string productType, string role)
    {
        // Both fragments are validated here, so every full name built through CreateForUserScope
        // is also checked.
        IdentityToken.EnsurePascalCaseIdentifier(productType, nameof(productType));
        IdentityToken.EnsurePascalCaseIdentifier(role, nameof(role));

        return $"Qualarix.{productType}.{role}";
    }

    /// <summary>与指定用户作用域串拼装完整管道名（内部可测入口, 便于不依赖当前用户的单测）。</summary>
    internal static string CreateForUserScope(string productType, string role, int protocolVersion, string userScopeToken)
    {
        // Versions start at 1; zero or negative throws before any name is built.
        ArgumentOutOfRangeException.ThrowIfLessThan(protocolVersion, 1);
        var prefix = CreatePrefix(productType, role);

        // Version is formatted invariantly so the name is identical under every culture, e.g.
        // Qualarix.QualarixCapture.Host.v2.<16 hex chars>.
        return $"{prefix}.v{protocolVersion.ToString(CultureInfo.InvariantCulture)}.{userScopeToken}";
    }

    /// <summary>用稳定来源（Windows 优先用用户 SID, 其它平台用户名）确定性派生固定长度作用域串。</summary>
    /// <remarks>SHA-256 取前 16 位十六进制: 定长、无非法字符、确定性（不含随机）, 保证跨重启稳定且管道名长度可控。</remarks>
    internal static string CreateUserScopeToken()
    {
        var material = ResolveUserIdentityMaterial();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Lowercase hex keeps the token to [0-9a-f], so it never adds a dot or other separator to
        // the name; 16 hex chars keep 64 bits of the 256-bit hash.
        return Convert.ToHexStringLower(hash)[..UserScopeTokenLength];
    }

    /// <summary>取稳定的当前用户身份材料; Windows 优先 SID, 失败或非 Windows 回退用户名。</summary>
    private static string ResolveUserIdentityMaterial()
    {
        if (OperatingSystem.IsWindows())
        {
            // A null or blank SID falls through to the user name rather than failing, so Windows
            // still gets a token.
            var sid = ReadCurrentWindowsUserSid();
            if (!string.IsNullOrWhiteSpace(sid))
            {
                return sid;
            }
        }

        var userName = Environment.UserName;
        // Without any identity the token cannot be scoped per user, so this throws instead of
        // sharing one name across accounts.
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new InvalidOperationException("无法确定当前用户身份, 无法派生管道名的用户作用域.");
        }

        return userName;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadCurrentWindowsUserSid()
    {
        // WindowsIdentity holds an OS token handle, so it is disposed right after reading the SID.
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value;
    }
}
