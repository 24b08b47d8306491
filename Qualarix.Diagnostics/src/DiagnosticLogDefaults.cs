/*
 * Turns optional text settings into booleans and falls back to a default the caller supplies; file
 * logging is off unless a setting turns it on.
 */
namespace Qualarix.Diagnostics;

internal static class DiagnosticLogDefaults
{
    public static bool FileLoggingEnabledByDefault => false;
    public static string BuildConfiguration => "Release";

    /// <summary>
    /// Tries the true words, then the false words, ignoring case; null, whitespace, padded text
    /// such as " true " and unknown words like "maybe" all yield defaultValue.
    /// </summary>
    public static bool ResolveBooleanSwitch(string? value, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        if (IsTruthy(value))
        {
            return true;
        }

        if (IsFalsey(value))
        {
            return false;
        }

        return defaultValue;
    }

    private static bool IsTruthy(string value)
    {
        return value.Equals("1", StringComparison.OrdinalIgnoreCase)
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFalsey(string value)
    {
        return value.Equals("0", StringComparison.OrdinalIgnoreCase)
            || value.Equals("false", StringComparison.OrdinalIgnoreCase)
            || value.Equals("no", StringComparison.OrdinalIgnoreCase)
            || value.Equals("off", StringComparison.OrdinalIgnoreCase);
    }
}
