/*
 * Validates identity segments as ASCII PascalCase: an uppercase A-Z first, then only ASCII letters
 * or digits. EnsurePascalCaseIdentifier throws for producers and IsPascalCaseIdentifier returns a
 * bool for checkers, and both use the same test.
 */
namespace Qualarix.Persistence;

/// <summary>身份串片段校验。</summary>
/// <remarks>身份串片段（productType / role）被拼进稳定身份串与管道名, 分隔符号（连接符、点）否则会让身份串解析歧义与名称非法。公共语义收敛于此避免自建分支：生产端用异常快速失败, 检测端复用同一判定。</remarks>
internal static class IdentityToken
{
    /// <summary>校验身份串片段; 非法时抛 ArgumentException 快速失败（生产端构造期）。</summary>
    public static void EnsurePascalCaseIdentifier(string value, string parameterName)
    {
        // Whitespace-only input is rejected here before the PascalCase test runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);

        if (!IsPascalCaseIdentifier(value))
        {
            throw new ArgumentException($"身份串片段 \"{value}\" 必须是 PascalCase 标识符 (首字符大写字母, 其余为字母或数字).", parameterName);
        }
    }

    /// <summary>判定是否为合法身份串片段（PascalCase: 首字符大写字母 [A-Z], 其余 [a-zA-Z0-9]）。</summary>
    public static bool IsPascalCaseIdentifier(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        if (!char.IsAsciiLetterUpper(value[0]))
        {
            return false;
        }

        // The scan starts at index 1, so "Host" passes but "Qualarix-Capture" fails on the hyphen.
        var rest = value.AsSpan(1);
        for (var i = 0; i < rest.Length; i++)
        {
            if (!char.IsAsciiLetterOrDigit(rest[i]))
            {
                return false;
            }
        }

        return true;
    }
}
