/*
 * Stable is declared first, so it is the enum's default value.
 */
namespace Qualarix.Core.Identity;

/// <summary>发行渠道: 版本号带预发布段即为预览版.</summary>
public enum ReleaseChannel
{
    Stable,
    Preview
}
