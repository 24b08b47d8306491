namespace Qualarix.Design.Controls;

/// <summary>
/// Turns a <see cref="Symbol"/> into its icon-font glyph: the Segoe Fluent Icons glyph on Windows
/// 11, regular or (with the "Filled" parameter) filled, else the Segoe MDL2 Assets one of Windows
/// 10, which has no filled set. Null or a non-Symbol gives an empty string.
/// </summary>
public sealed class SymbolGlyphConverter : IValueConverter
{
    public static SymbolGlyphConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not Symbol symbol || !Enum.IsDefined(symbol)) return string.Empty;
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return SymbolGlyphs.GetWindows10(symbol);
        return parameter as string == "Filled" ? SymbolGlyphs.GetFilled(symbol) : SymbolGlyphs.Get(symbol);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
