using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Qualarix.AppFirewall.Core;
using Qualarix.Persistence;

namespace Qualarix.AppFirewall;

/// <summary>
/// The user's intents file, kept per user in the product's data folder. Only the app writes it;
/// the service needs the rule id prefix alone.
/// </summary>
public static class IntentStore
{
    /// <summary>
    /// The same prefix IntentExpansion gives intent rule ids; UpdateFollower.Parse slices exactly
    /// this many characters off such ids.
    /// </summary>
    public const string Prefix = IntentExpansion.RuleIdPrefix;

    public static ProductDataLayout Layout { get; } = new("Qualarix.AppFirewall",
        ProductVersionInfo.FromAssembly(typeof(IntentStore).Assembly).Channel);

    private static readonly JsonDocumentStore<IntentDocument> Store = new(
        Path.Combine(Layout.DataDirectory, "intents.json"),
        // A copy of DataJson's format that carries its resolver, as type metadata needs one.
        (JsonTypeInfo<IntentDocument>)new JsonSerializerOptions(DataJson.Options) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() }
            .GetTypeInfo(typeof(IntentDocument)),
        new JsonDocumentStoreOptions<IntentDocument>(() => new IntentDocument()));

    public static string FilePath => Store.FilePath;

    /// <summary>
    /// A missing file gives an empty document and a damaged one is moved aside; a file from a newer
    /// version is left untouched and later saves of this session are skipped.
    /// </summary>
    public static IntentDocument Load() => Store.Load().Document ?? new IntentDocument();

    public static void Save(IntentDocument document) => Store.Save(document);
}
