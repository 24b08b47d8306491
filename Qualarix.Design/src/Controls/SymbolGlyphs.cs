/*
 * Maps a Symbol to a one-character glyph string by using the integer conversion of the Symbol as
 * an index into one of three parallel lookup tables. The three tables line up position by
 * position, so one Symbol value selects the corresponding entry in each. The public getters differ
 * only in which table they read: the default set, the filled set or the Windows 10 set. The tables
 * are filled once during type initialization and never written afterwards, so lookups share no
 * changing state and need no call order. Only the private arrays hold the data; callers get back
 * immutable strings, never an array, so they cannot alter the tables.
 */
namespace Qualarix.Design.Controls;

/// <summary>
/// As a static class it has no instances. Its static field initializers build all three arrays
/// before any getter first reads them.
/// </summary>
internal static class SymbolGlyphs
{
    private static readonly string[] Glyphs = new string[]
    {
        "\uE710", "\uE738", "\uE711", "\uE73E", "\uE76B", "\uE76C", "\uE70E", "\uE70D", "\uE72B", "\uE72A",
        "\uE74A", "\uE74B", "\uE700", "\uE712", "\uE712", "\uE721", "\uE71C", "\uE8CB", "\uE72C", "\uE895",
        "\uE713", "\uE9E9", "\uE946", "\uE897", "\uE7BA", "\uE783", "\uE930", "\uE733", "\uE72E", "\uE785",
        "\uE8D7", "\uE9A8", "\uEA18", "\uEA18", "\uEA18", "\uEA18", "\uE890", "\uED1A", "\uE718", "\uE77A",
        "\uE8A7", "\uE80F", "\uE81C", "\uE823", "\uE787", "\uEA8F", "\uE734", "\uEB51", "\uE8A4", "\uE932",
        "\uE8EC", "\uE71B", "\uE72D", "\uE8C8", "\uE8C6", "\uE77F", "\uE7A7", "\uE7A6", "\uE70F", "\uE74D",
        "\uE74E", "\uE792", "\uE749", "\uE896", "\uE898", "\uE8B5", "\uEDE1", "\uE8B7", "\uE838", "\uF012",
        "\uE8F4", "\uE8DE", "\uE7C3", "\uE8A5", "\uE7C3", "\uE943", "\uE943", "\uE943", "\uE756", "\uE7B8",
        "\uE7B8", "\uE7B8", "\uEDA2", "\uEDA2", "\uE88E", "\uE753", "\uE898", "\uEBD3", "\uE753", "\uEDA2",
        "\uE81C", "\uEDA2", "\uE8F1", "\uE7C5", "\uE714", "\uE93C", "\uE768", "\uE768", "\uE769", "\uE71A",
        "\uE893", "\uE892", "\uEB9D", "\uEB9E", "\uEB9D", "\uED3C", "\uEF3B", "\uE8EE", "\uE8ED", "\uE8B1",
        "\uE767", "\uE993", "\uE74F", "\uE720", "\uEC54", "\uE7F6", "\uE8B2", "\uE714", "\uEC4F", "\uE8D6",
        "\uEB9F", "\uE91B", "\uE722", "\uF407", "\uE7F4", "\uE7C8", "\uE7C8", "\uED1E", "\uEC4A", "\uE740",
        "\uE73F", "\uEE47", "\uE799", "\uE7A8", "\uE7AD", "\uE80D", "\uE8AB", "\uE8A3", "\uE71F", "\uE9A6",
        "\uE775", "\uE786", "\uEDA8", "\uE790", "\uEF3C", "\uE8D2", "\uE8E9", "\uEC87", "\uE7C9", "\uE739",
        "\uF146", "\uE8AD", "\uF67B", "\uF5EF", "\uEE6F", "\uE81E", "\uF0E2", "\uEA37", "\uE8A9", "\uF0E2",
        "\uF246", "\uED35", "\uE8A0", "\uE89F", "\uEA5B", "\uEA49", "\uE90D", "\uF740", "\uE8AB", "\uE8AB",
        "\uE8C8", "\uEA3C", "\uF740", "\uF137", "\uE72D", "\uED41", "\uE701", "\uE839", "\uE774", "\uEB77",
        "\uE774", "\uE772", "\uEC4E", "\uE977", "\uE7F8", "\uE8EA", "\uE7F4", "\uF71C", "\uE93E", "\uE765",
        "\uE962", "\uE815", "\uE8AB", "\uE8CB", "\uE895", "\uEB05", "\uEA86", "\uE945", "\uE7E8", "\uF3B1",
        "\uE748", "\uE77B", "\uE902", "\uE77B", "\uED14", "\uED14", "\uEBE8", "\uE90F", "\uE9D9", "\uE916",
        "\uE823", "\uE8FD", "\uECC8", "\uE93C", "\uE784", "\uE76F", "\uE7AC", "\uE8B3", "\uE8E6", "\uE739",
        "\uE739", "\uECCB", "\uECCA", "\uEA3A", "\uEA3B", "\uEA80", "\uE708", "\uE706", "\uE7A1", "\uE774",
        "\uE715", "\uE8BD", "\uE724", "\uE723", "\uE715", "\uE712", "\uE72C", "\uE8C9", "\uE7E6", "\uE7E6",
        "\uED5E", "\uF261", "\uE94C", "\uF407", "\uF408", "\uF4A5", "\uE75C", "\uED67", "\uE7A1", "\uECE9",
        "\uE8C8", "\uED58", "\uE91F", "\uE76C", "\uE7C2", "\uEC13", "\uE7A1", "\uE7C5", "\uF408", "\uE921",
        "\uE922", "\uE923", "\uE8BB", "\uF408", "\uE70A", "\uE78B", "\uECA5", "\uE8EC", "\uE7B8", "\uF0E3",
        "\uE9D5", "\uED5E", "\uE930", "\uE711", "\uE730", "\uED15", "\uE90F", "\uF246", "\uE9D2", "\uE9D2",
        "\uE9D2", "\uF22C", "\uE707", "\uE816", "\uE812", "\uE7C1", "\uE899", "\uE8E1", "\uED55", "\uE8AD",
        "\uE718", "\uF0E2", "\uE8E4", "\uE8E3", "\uE8E2", "\uE74A", "\uE8E3", "\uE90E", "\uE76F", "\uE784",
        "\uE70F", "\uE739", "\uED58", "\uE72A", "\uE8B0", "\uE77B", "\uF136", "\uF13F", "\uF13D", "\uF13C",
        "\uF13E",
    };

    private static readonly string[] FilledGlyphs = new string[]
    {
        "\uE710", "\uE738", "\uE711", "\uE73E", "\uE76B", "\uE76C", "\uE70E", "\uE70D", "\uE72B", "\uE72A",
        "\uE74A", "\uE74B", "\uE700", "\uE712", "\uE712", "\uE721", "\uE71C", "\uE8CB", "\uE72C", "\uE895",
        "\uF8B0", "\uE9E9", "\uF167", "\uE897", "\uE7BA", "\uE783", "\uEC61", "\uE733", "\uE72E", "\uE785",
        "\uE8D7", "\uE9A8", "\uEA18", "\uEA18", "\uEA18", "\uEA18", "\uE890", "\uED1A", "\uE841", "\uE77A",
        "\uE8A7", "\uEA8A", "\uE81C", "\uE823", "\uEA89", "\uEA8F", "\uE735", "\uEB52", "\uE8A4", "\uE932",
        "\uE8EC", "\uE71B", "\uE72D", "\uE8C8", "\uE8C6", "\uE77F", "\uE7A7", "\uE7A6", "\uE70F", "\uE74D",
        "\uE74E", "\uE792", "\uE749", "\uE896", "\uE898", "\uE8B5", "\uEDE1", "\uE8D5", "\uE838", "\uF012",
        "\uE8F4", "\uE8DE", "\uE729", "\uE8A5", "\uE729", "\uE943", "\uE943", "\uE943", "\uE756", "\uE7B8",
        "\uE7B8", "\uE7B8", "\uEDA2", "\uEDA2", "\uE88E", "\uE753", "\uE898", "\uEBD3", "\uE753", "\uEDA2",
        "\uE81C", "\uEDA2", "\uE8F1", "\uE7C5", "\uEA0C", "\uE93C", "\uF5B0", "\uF5B0", "\uE769", "\uE71A",
        "\uE893", "\uE892", "\uEB9D", "\uEB9E", "\uEB9D", "\uED3C", "\uEF3B", "\uE8EE", "\uE8ED", "\uE8B1",
        "\uE767", "\uE993", "\uE74F", "\uE720", "\uEC54", "\uE7F6", "\uE8B2", "\uEA0C", "\uEC4F", "\uE8D6",
        "\uEB9F", "\uE91B", "\uE722", "\uF407", "\uE7F4", "\uE7C8", "\uE7C8", "\uED1E", "\uEC4A", "\uE740",
        "\uE73F", "\uEE47", "\uE799", "\uE7A8", "\uE7AD", "\uE80D", "\uE8AB", "\uE8A3", "\uE71F", "\uE9A6",
        "\uE775", "\uE786", "\uEDA8", "\uF354", "\uEF3C", "\uE8D2", "\uE8E9", "\uEC88", "\uE7C9", "\uE73B",
        "\uF146", "\uE8AD", "\uF67B", "\uF5EF", "\uEE6F", "\uE81E", "\uF0E2", "\uEA37", "\uE8A9", "\uF0E2",
        "\uF246", "\uED35", "\uE8A0", "\uE89F", "\uEA5B", "\uEA49", "\uE90D", "\uF740", "\uE8AB", "\uE8AB",
        "\uE8C8", "\uEA3C", "\uF740", "\uF137", "\uE72D", "\uED42", "\uE701", "\uE839", "\uE774", "\uEB77",
        "\uE774", "\uE772", "\uEC4E", "\uE977", "\uE7F8", "\uE8EA", "\uE7F4", "\uF71C", "\uE93E", "\uE765",
        "\uE962", "\uE815", "\uE8AB", "\uE8CB", "\uE895", "\uEB05", "\uEA86", "\uE945", "\uE7E8", "\uF3B1",
        "\uE748", "\uEA8C", "\uE902", "\uEA8C", "\uED14", "\uED14", "\uEBE8", "\uE90F", "\uE9D9", "\uE916",
        "\uE823", "\uE8FD", "\uECC8", "\uE93C", "\uE784", "\uE76F", "\uE7AC", "\uE8B3", "\uE8E6", "\uE73B",
        "\uE73B", "\uECCB", "\uECCA", "\uEA3A", "\uEA3B", "\uEA80", "\uE708", "\uE706", "\uE7A1", "\uE774",
        "\uE8A8", "\uE8BD", "\uE725", "\uE723", "\uE8A8", "\uE712", "\uE72C", "\uE8C9", "\uE891", "\uE891",
        "\uED5E", "\uF261", "\uE94C", "\uF407", "\uF408", "\uF4A5", "\uE82B", "\uED67", "\uE7A1", "\uECE9",
        "\uE8C8", "\uED58", "\uE91F", "\uE76C", "\uE7C2", "\uEC13", "\uF354", "\uE7C5", "\uF408", "\uE921",
        "\uE922", "\uE923", "\uE8BB", "\uF408", "\uE70A", "\uE78B", "\uECA5", "\uE8EC", "\uE7B8", "\uF0E3",
        "\uE9D5", "\uED5E", "\uEC61", "\uE711", "\uE730", "\uED15", "\uE90F", "\uF246", "\uE9D2", "\uE9D2",
        "\uE9D2", "\uF22C", "\uE707", "\uE816", "\uE812", "\uE7C1", "\uE899", "\uE8E1", "\uED55", "\uE8AD",
        "\uE841", "\uF0E2", "\uE8E4", "\uE8E3", "\uE8E2", "\uE74A", "\uE8E3", "\uE90E", "\uE76F", "\uE784",
        "\uE70F", "\uE73B", "\uED58", "\uE72A", "\uF8AF", "\uEA8C", "\uF136", "\uF13F", "\uF13D", "\uF13C",
        "\uF13E",
    };

    private static readonly string[] Windows10Glyphs = new string[]
    {
        "\uE710", "\uE738", "\uE711", "\uE73E", "\uE76B", "\uE76C", "\uE70E", "\uE70D", "\uE72B", "\uE72A",
        "\uE74A", "\uE74B", "\uE700", "\uE712", "\uE712", "\uE721", "\uE71C", "\uE8CB", "\uE72C", "\uE895",
        "\uE713", "\uE9E9", "\uE946", "\uE897", "\uE7BA", "\uE783", "\uE930", "\uE8F8", "\uE72E", "\uE785",
        "\uE8D7", "\uE9A8", "\uEA18", "\uEA18", "\uEA18", "\uEA18", "\uE890", "\uED1A", "\uE718", "\uE77A",
        "\uE8A7", "\uE80F", "\uE81C", "\uE823", "\uE787", "\uEA8F", "\uE734", "\uEB51", "\uE8A4", "\uE932",
        "\uE8EC", "\uE71B", "\uE72D", "\uE8C8", "\uE8C6", "\uE77F", "\uE7A7", "\uE7A6", "\uE70F", "\uE74D",
        "\uE74E", "\uE792", "\uE749", "\uE896", "\uE898", "\uE8B5", "\uEDE1", "\uE8B7", "\uE838", "\uF012",
        "\uE8F4", "\uE8DE", "\uE7C3", "\uE8A5", "\uE7C3", "\uE943", "\uE943", "\uE943", "\uE756", "\uE7B8",
        "\uE7B8", "\uE7B8", "\uEDA2", "\uEDA2", "\uE88E", "\uE753", "\uE898", "\uEBD3", "\uE753", "\uEDA2",
        "\uE81C", "\uEDA2", "\uE8F1", "\uE7C5", "\uE714", "\uE93C", "\uE768", "\uE768", "\uE769", "\uE71A",
        "\uE893", "\uE892", "\uEB9D", "\uEB9E", "\uEB9D", "\uED3C", "\uEF3B", "\uE8EE", "\uE8ED", "\uE8B1",
        "\uE767", "\uE993", "\uE74F", "\uE720", "\uEC54", "\uE7F6", "\uE8B2", "\uE714", "\uEC4F", "\uE8D6",
        "\uEB9F", "\uE91B", "\uE722", "\uF407", "\uE7F4", "\uE7C8", "\uE7C8", "\uED1E", "\uEC4A", "\uE740",
        "\uE73F", "\uEE47", "\uE799", "\uE7A8", "\uE7AD", "\uE80D", "\uE8AB", "\uE8A3", "\uE71F", "\uE9A6",
        "\uE775", "\uE786", "\uEDA8", "\uE790", "\uEF3C", "\uE8D2", "\uE8E9", "\uEC87", "\uE7C9", "\uE739",
        "\uF146", "\uE8AD", "\uE70F", "\uF5EF", "\uEE6F", "\uE81E", "\uF0E2", "\uEA37", "\uE8A9", "\uF0E2",
        "\uF246", "\uED35", "\uE8A0", "\uE89F", "\uEA5B", "\uEA49", "\uE90D", "\uF740", "\uE8AB", "\uE8AB",
        "\uE8C8", "\uEA3C", "\uF740", "\uF137", "\uE72D", "\uED41", "\uE701", "\uE839", "\uE774", "\uEB77",
        "\uE774", "\uE772", "\uEC4E", "\uE977", "\uE7F8", "\uE8EA", "\uE7F4", "\uF71C", "\uE93E", "\uE765",
        "\uE962", "\uE815", "\uE8AB", "\uE8CB", "\uE895", "\uEB05", "\uEA86", "\uE945", "\uE7E8", "\uF3B1",
        "\uE748", "\uE77B", "\uE902", "\uE77B", "\uED14", "\uED14", "\uEBE8", "\uE90F", "\uE9D9", "\uE916",
        "\uE823", "\uE8FD", "\uECC8", "\uE93C", "\uE784", "\uE76F", "\uE7AC", "\uE8B3", "\uE8E6", "\uE739",
        "\uE739", "\uECCB", "\uECCA", "\uEA3A", "\uEA3B", "\uEA80", "\uE708", "\uE706", "\uEF1F", "\uE774",
        "\uE715", "\uE8BD", "\uE724", "\uE723", "\uE715", "\uE712", "\uE72C", "\uE8C9", "\uE7E6", "\uE7E6",
        "\uED5E", "\uF261", "\uE94C", "\uF407", "\uF408", "\uF4A5", "\uE75C", "\uED67", "\uE706", "\uECE9",
        "\uE8C8", "\uED58", "\uE91F", "\uE76C", "\uE7C2", "\uEC13", "\uE790", "\uE7C5", "\uF408", "\uE921",
        "\uE922", "\uE923", "\uE8BB", "\uF408", "\uE70A", "\uE78B", "\uECA5", "\uE8EC", "\uE7B8", "\uF0E3",
        "\uE9D5", "\uED5E", "\uE930", "\uE711", "\uE730", "\uED15", "\uE90F", "\uF246", "\uE9D2", "\uE9D2",
        "\uE9D2", "\uF22C", "\uE707", "\uE816", "\uE812", "\uE7C1", "\uE899", "\uE8E1", "\uED55", "\uE8AD",
        "\uE718", "\uF0E2", "\uE8E4", "\uE8E3", "\uE8E2", "\uE74A", "\uE8E3", "\uE90E", "\uE76F", "\uE784",
        "\uE70F", "\uE739", "\uED58", "\uE72A", "\uE8B0", "\uE77B", "\uF136", "\uF13F", "\uF13D", "\uF13C",
        "\uF13E",
    };

    public static string Get(Symbol symbol)
    {
        // The integer conversion is used directly as the index. A value below zero or past the
        // last entry raises IndexOutOfRangeException from the array access. It does not produce an
        // empty string or a substitute glyph, so values built by casting arbitrary integers to
        // Symbol must stay within the table.
        return Glyphs[(int)symbol];
    }

    public static string GetFilled(Symbol symbol)
    {
        // The index is taken from FilledGlyphs instead of Glyphs. An out-of-range value throws
        // here exactly as it does in Get, because the tables have equal length.
        return FilledGlyphs[(int)symbol];
    }

    public static string GetWindows10(Symbol symbol)
    {
        // Single unchecked array read, like the other getters. An invalid index surfaces as
        // IndexOutOfRangeException to the caller.
        return Windows10Glyphs[(int)symbol];
    }
}
