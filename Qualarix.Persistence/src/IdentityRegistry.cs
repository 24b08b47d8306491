/*
 * Holds a product identity of the form Qualarix.<Type> and a key-value list of identifier strings,
 * all validated once in the constructor. Require then looks up a value and can check it against a
 * constant from code, throwing on a missing key or on any difference.
 */
namespace Qualarix.Persistence;

/// <summary>产品标识符清单, 并在运行时检查身份串按实测清单拼装.</summary>
public sealed class IdentityRegistry
{
    private readonly Dictionary<string, string> _values;

    public IdentityRegistry(
        string productIdentity, IReadOnlyDictionary<string, string> values)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productIdentity);
        ArgumentNullException.ThrowIfNull(values);
        // The part after the "Qualarix." prefix must be a single PascalCase identifier, so
        // "Qualarix." alone or "Qualarix.a.b" is rejected.
        if (!productIdentity.StartsWith("Qualarix.", StringComparison.Ordinal) ||
            !IdentityToken.IsPascalCaseIdentifier(productIdentity["Qualarix.".Length..]))
        {
            throw new ArgumentException("身份串必须是 Qualarix.<Type>.", nameof(productIdentity));
        }

        ProductIdentity = productIdentity;
        // Keys are ordinal, so "Key" and "key" are separate entries, and TryAdd turns a repeated
        // key into an exception instead of a silent overwrite.
        _values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string key, string value) in values)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            if (!_values.TryAdd(key, value))
            {
                throw new ArgumentException($"身份清单重复声明了 {key}.", nameof(values));
            }
        }
    }

    public string ProductIdentity { get; }
    /// <summary>
    /// Exposes the internal dictionary itself through a read-only interface rather than a copy.
    /// </summary>
    public IReadOnlyDictionary<string, string> Values => _values;

    /// <summary>返回清单值并与代码常量逐字比对.</summary>
    public string Require(string key, string? expected = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (!_values.TryGetValue(key, out string? value))
        {
            throw new InvalidOperationException($"{ProductIdentity} 的身份清单没有 {key}.");
        }
        // A null expected skips the comparison and just returns the stored value, while a non-null
        // expected must match character for character.
        if (expected != null && !string.Equals(value, expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"{ProductIdentity} 的 {key} 清单值是 {value}, 代码常量是 {expected}.");
        }
        return value;
    }
}
