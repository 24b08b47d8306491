/*
 * Holds the immutable data a file panel control works with: named places, listed entries and the
 * routed event arguments that report a chosen path and whether it is a directory.
 */
using System.Windows;

namespace Qualarix.Design.Controls;

public sealed record FilePanelPlace(string Name, string Path, Symbol Symbol = Symbol.Folder);

public sealed class FilePanelEntry
{
    /// <summary>
    /// Internal, so only this assembly can create entries; every property is set here and is
    /// read-only afterwards.
    /// </summary>
    internal FilePanelEntry(
        string name,
        string path,
        bool isDirectory,
        Symbol symbol,
        string detail,
        string extra,
        string group)
    {
        Name = name;
        Path = path;
        IsDirectory = isDirectory;
        Symbol = symbol;
        Detail = detail;
        Extra = extra;
        Group = group;
    }

    public string Name { get; }

    public string Path { get; }

    public bool IsDirectory { get; }

    public Symbol Symbol { get; }

    public string Detail { get; }

    public string Extra { get; }

    public string Group { get; }
}

public sealed class FilePanelChosenEventArgs(RoutedEvent routedEvent, string path, bool isDirectory)
    : RoutedEventArgs(routedEvent)
{
    public string Path { get; } = path;

    public bool IsDirectory { get; } = isDirectory;
}
