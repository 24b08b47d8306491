/*
 * Locates and strips the version header of a JSON root object, with one set of helpers for
 * read-only JsonElement trees and another for mutable JsonObject trees. Each lookup first tries an
 * exact-case match and then falls back to the first case-insensitive match, so "FormatVersion" is
 * still found. A format version counts only if it is a positive 32-bit integer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualarix.Persistence;

/// <summary>JSON 文档根对象的公共版本头名称.</summary>
public static class JsonDocumentHeader
{
    public const string FormatVersionPropertyName = "formatVersion";
    public const string WriterVersionPropertyName = "writerVersion";

    internal static bool TryReadFormatVersion(JsonElement root, out int formatVersion)
    {
        formatVersion = 0;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (!TryFindProperty(root, FormatVersionPropertyName, out JsonElement element))
        {
            return false;
        }
        // Only a JSON number that fits in Int32 and is above zero counts: a string "3", 2.5 and 0
        // all return false.
        return element.ValueKind == JsonValueKind.Number &&
            element.TryGetInt32(out formatVersion) &&
            formatVersion > 0;
    }

    internal static bool TryFindProperty(
        JsonElement root, string propertyName, out JsonElement value)
    {
        // TryGetProperty matches exact case, and the loop is the case-insensitive fallback that
        // returns the first match in document order.
        if (root.TryGetProperty(propertyName, out value))
        {
            return true;
        }
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    internal static bool TryReadFormatVersion(JsonObject root, out int formatVersion)
    {
        formatVersion = 0;
        // A missing key, a null, an array or object, or a value not readable as int all give
        // false.
        if (FindNode(root, FormatVersionPropertyName) is not JsonValue value ||
            !value.TryGetValue(out formatVersion))
        {
            return false;
        }
        // A readable value of zero or less also returns false.
        return formatVersion > 0;
    }

    internal static JsonNode? FindNode(JsonObject root, string propertyName)
    {
        if (root.TryGetPropertyValue(propertyName, out JsonNode? node))
        {
            return node;
        }
        foreach ((string key, JsonNode? candidate) in root)
        {
            if (string.Equals(key, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        return null;
    }

    internal static void RemoveHeader(JsonObject root)
    {
        var keysToRemove = new List<string>();
        // Keys are collected first and removed afterwards because the object cannot be changed
        // while it is being enumerated. Every case variant of both header names is removed, for
        // example both "formatVersion" and "FORMATVERSION".
        foreach ((string key, _) in root)
        {
            if (string.Equals(
                key, FormatVersionPropertyName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    key, WriterVersionPropertyName, StringComparison.OrdinalIgnoreCase))
            {
                keysToRemove.Add(key);
            }
        }
        foreach (string key in keysToRemove)
        {
            root.Remove(key);
        }
    }
}
