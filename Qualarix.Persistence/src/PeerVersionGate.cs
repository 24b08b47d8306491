/*
 * Decides whether a peer's reported version meets a required minimum. Evaluate validates the
 * requirement, parses both strings with TryParse into SemVer values, and orders them with Compare,
 * which uses ComparePrereleaseIdentifier for prerelease segments. On failure the decision carries
 * a localized message and the download link; on success it carries neither. Parsing keeps
 * MAJOR.MINOR.PATCH plus dot-separated prerelease identifiers and drops build metadata.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Qualarix.Persistence;

/// <summary>bridge IPC 调用方的对端最低版本门槛闸（PeerVersionMismatch 的权威判定）。</summary>
/// <remarks>门槛解析失败按设计报告而非通过（fail-closed, 最低版本是兼容底线, 未知不得放行以免对不兼容旧对端放行到送达后再无声失败）。
/// 对端版本读取失败（报告为 null / 空 / 不可分析）不可能当成「比门槛新」放行（fail-closed）。</remarks>
public static class PeerVersionGate
{
    /// <summary>用共享门槛判定实际对端版本是否满足（用于上层 IPC 调用方的门槛闸, 比较逻辑收敛于此避免各算各的）。</summary>
    public static PeerVersionDecision Evaluate(string? actualPeerVersion, PeerVersionRequirement requirement)
    {
        ArgumentNullException.ThrowIfNull(requirement);
        ArgumentException.ThrowIfNullOrWhiteSpace(requirement.PeerDisplayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(requirement.MinimumPeerVersion);

        // A missing or unparsable actual version and an unparsable minimum all produce the same
        // "unknown" refusal, so nothing unreadable passes.
        if (string.IsNullOrWhiteSpace(actualPeerVersion)
            || !TryParse(actualPeerVersion, out var actual)
            || !TryParse(requirement.MinimumPeerVersion, out var minimum))
        {
            return new PeerVersionDecision(false, string.Format(
                CultureInfo.CurrentCulture,
                Qualarix.Persistence.Properties.Strings.PeerVersionUnknownFormat,
                requirement.PeerDisplayName), requirement.DownloadUrl);
        }

        // Equal versions pass: 1.0.3 against a minimum of 1.0.3 compares to 0.
        if (Compare(actual, minimum) >= 0)
        {
            return new PeerVersionDecision(true, null, null);
        }

        return new PeerVersionDecision(false, string.Format(
            CultureInfo.CurrentCulture,
            Qualarix.Persistence.Properties.Strings.PeerVersionTooOldFormat,
            requirement.PeerDisplayName), requirement.DownloadUrl);
    }

    /// <summary>按 MAJOR.MINOR.PATCH[-prerelease][+buildmetadata] 解析版本号（SemVer 优先级子集序, buildmetadata 按 SemVer 忽略不参与比较）。</summary>
    /// <remarks>上层 IPC 调用方仅做最低版本门槛比较, 派生版本如 1.0.3-Dev.2 / 1.0.3-pre-release.1 含 prerelease 与 build metadata, 需按 semver 优先级比较。</remarks>
    internal static bool TryParse(string text, out SemVer value)
    {
        value = default;

        var span = text.Trim();

        // 构建元数据不参与优先级比较（SemVer 2.0.0 规则 10）, 解析时丢弃。
        var plus = span.IndexOf('+', StringComparison.Ordinal);
        if (plus >= 0)
        {
            span = span[..plus];
        }

        // Build metadata is cut first, so "+abc" leaves an empty span and is rejected here.
        if (span.Length == 0)
        {
            return false;
        }

        // 核心段与 prerelease 分离: 首个 '-' 之后为 prerelease, 核心版本可省略 MINOR/PATCH（省略段默认为 0）。
        var dash = span.IndexOf('-', StringComparison.Ordinal);
        var core = dash < 0 ? span : span[..dash];
        // Only the first hyphen splits, so "1.0.3-pre-release.1" gives core "1.0.3" and prerelease
        // ["pre-release", "1"].
        var prerelease = dash < 0
            ? Array.Empty<string>()
            : span[(dash + 1)..].Split('.');

        var parts = core.Split('.');
        if (parts.Length is < 1 or > 3)
        {
            return false;
        }

        // NumberStyles.None admits only digits, so a sign, a space, a leading "v" or an empty part
        // as in "1..2" fails to parse.
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) || major < 0)
        {
            return false;
        }

        // An omitted segment stays 0, so "2" parses as 2.0.0.
        var minor = 0;
        if (parts.Length > 1 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor) || minor < 0))
        {
            return false;
        }

        var patch = 0;
        if (parts.Length > 2 && (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out patch) || patch < 0))
        {
            return false;
        }

        value = new SemVer(major, minor, patch, prerelease);
        return true;
    }

    /// <summary>按 SemVer 2.0.0 优先级子集序比较版本（MAJOR → MINOR → PATCH → prerelease）。</summary>
    internal static int Compare(SemVer left, SemVer right)
    {
        int result;

        result = left.Major.CompareTo(right.Major);
        if (result != 0)
        {
            return result;
        }

        result = left.Minor.CompareTo(right.Minor);
        if (result != 0)
        {
            return result;
        }

        result = left.Patch.CompareTo(right.Patch);
        if (result != 0)
        {
            return result;
        }

        // 核心段相等时比较 prerelease: 无 prerelease 的优先级高于有。
        if (left.Prerelease.Length == 0 && right.Prerelease.Length == 0)
        {
            return 0;
        }

        // A release outranks its prereleases: 1.0.3 is greater than 1.0.3-Dev.2, so the latter
        // fails a 1.0.3 minimum.
        if (left.Prerelease.Length == 0)
        {
            return 1;
        }

        if (right.Prerelease.Length == 0)
        {
            return -1;
        }

        // Identifiers are compared pairwise over the shorter list; if all of them match, the
        // longer list wins, so Dev.2.1 ranks above Dev.2.
        var shared = Math.Min(left.Prerelease.Length, right.Prerelease.Length);
        for (var i = 0; i < shared; i++)
        {
            var identifierResult = ComparePrereleaseIdentifier(left.Prerelease[i], right.Prerelease[i]);
            if (identifierResult != 0)
            {
                return identifierResult;
            }
        }

        // 所有共享段相等时段数多者优先级高。
        return left.Prerelease.Length.CompareTo(right.Prerelease.Length);
    }

    /// <summary>比较单个 prerelease 标识符: 纯数字按数值比较且数字低于非数字, 其余按 ASCII 字典序。</summary>
    private static int ComparePrereleaseIdentifier(string left, string right)
    {
        // An identifier counts as numeric only if it parses as an int, so "2" versus "10" compares
        // as 2 < 10 rather than as text. Digit strings beyond the int range are treated as text.
        var leftNumeric = int.TryParse(left, NumberStyles.None, CultureInfo.InvariantCulture, out var leftValue);
        var rightNumeric = int.TryParse(right, NumberStyles.None, CultureInfo.InvariantCulture, out var rightValue);

        if (leftNumeric && rightNumeric)
        {
            return leftValue.CompareTo(rightValue);
        }

        if (leftNumeric)
        {
            return -1;
        }

        if (rightNumeric)
        {
            return 1;
        }

        // Ordinal order puts uppercase before lowercase, so "Dev" sorts below "alpha".
        return string.CompareOrdinal(left, right);
    }

    internal readonly record struct SemVer(int Major, int Minor, int Patch, string[] Prerelease);
}
