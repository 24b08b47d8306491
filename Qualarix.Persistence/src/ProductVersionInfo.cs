/*
 * Turns an informational version string into a version, a release channel and a build identity.
 * FromAssembly reads that string from an assembly attribute and passes it to Parse, which splits
 * it at the first '+'.
 */
using System.Reflection;
using Qualarix.Core.Identity;

namespace Qualarix.Persistence;

/// <summary>解析后的创造元版本与构建身份.</summary>
/// <param name="Version">不含构建元数据的语义化版本字符串, 例如 <c>1.0.0</c>、<c>1.0.0-preview.1</c>.</param>
/// <param name="Channel">由版本是否包含预发布段推导出的发行渠道.</param>
/// <param name="BuildIdentity">归一化的构建身份; 机器状态记录以此判定"已检查".</param>
public sealed record ProductVersionInfo(string Version, ReleaseChannel Channel, string BuildIdentity)
{
    /// <summary>解析一个语义化版本字符串.</summary>
    /// <param name="informationalVersion">
    /// 构建器注入的信息版本, 可带构建元数据后缀, 例如
    /// <c>1.0.0-preview.1+36980f1644f6f45e9e7a279cc9832a7817e572ce</c>.
    /// </param>
    /// <exception cref="ArgumentException"><paramref name="informationalVersion"/> 为空白.</exception>
    /// <exception cref="FormatException">版本段为空.</exception>
    public static ProductVersionInfo Parse(string informationalVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(informationalVersion);

        var trimmed = informationalVersion.Trim();
        // Only the first '+' counts. For example, "1.0.0-preview.1+abc" gives version
        // "1.0.0-preview.1" and build identity "abc".
        var plusIndex = trimmed.IndexOf('+', StringComparison.Ordinal);
        var version = plusIndex < 0 ? trimmed : trimmed[..plusIndex];
        // With no '+', or with '+' as the last character, the whole trimmed string is the
        // identity. So "1.0.0+" gives version "1.0.0" and identity "1.0.0+".
        var buildIdentity = plusIndex < 0 || plusIndex == trimmed.Length - 1
            ? trimmed
            : trimmed[(plusIndex + 1)..];

        // A leading '+', as in "+abc", leaves the version segment empty.
        if (version.Length == 0)
        {
            throw new FormatException($"信息版本 {informationalVersion} 的版本段为空.");
        }

        // A hyphen after the '+' cannot make a build Preview, because the version segment excludes
        // metadata.
        var channel = version.Contains('-', StringComparison.Ordinal)
            ? ReleaseChannel.Preview
            : ReleaseChannel.Stable;

        return new ProductVersionInfo(version, channel, buildIdentity);
    }

    /// <summary>从程序集读取 <see cref="AssemblyInformationalVersionAttribute"/> 并解析.</summary>
    /// <param name="assembly">持有构建器注入的信息版本属性的程序集.</param>
    /// <exception cref="ArgumentNullException"><paramref name="assembly"/> 为空引用.</exception>
    /// <exception cref="InvalidOperationException">程序集未携带可用的信息版本属性.</exception>
    public static ProductVersionInfo FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // Catches both a missing attribute and a blank value. Either way the caller gets
        // InvalidOperationException instead of Parse's ArgumentException.
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            throw new InvalidOperationException(
                $"程序集 {assembly.GetName().Name} 没有 {nameof(AssemblyInformationalVersionAttribute)}, 无法推导渠道与构建身份.");
        }

        return Parse(informationalVersion);
    }
}
