namespace Qualarix.AppFirewall.Core;

/// <summary>
/// A user's allow or block choice for a program, a package or a folder. RuleIds and Programs are
/// parallel: Programs holds the program path, or the package SID for a package intent.
/// </summary>
public sealed class NetworkIntent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = IntentKind.Program;
    public string Target { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Allow { get; set; }
    public string Warning { get; set; } = "";
    public string[] RuleIds { get; set; } = [];
    public string[] Programs { get; set; } = [];
}

public sealed class IntentDocument : Qualarix.Persistence.IJsonDocument
{
    public int FormatVersion { get; set; } = 1;
    public List<NetworkIntent> Intents { get; set; } = [];
}

public static class IntentKind
{
    public const string Program = "program";
    public const string Package = "package";
    public const string Folder = "folder";

    public static bool IsKnown(string kind) => kind is Program or Package or Folder;
}
