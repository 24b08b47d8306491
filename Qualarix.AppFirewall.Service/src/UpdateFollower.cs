using Qualarix.AppFirewall;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall.Service;

// An update replaces the executable at a stable path with newer bytes: the path stays, the
// bytes change, and every new version carries its own hash. While a persistent grant exists,
// a version family resolves to the granted executable, and a newly appeared version is covered
// with the same identity. An allowing grant is covered only when the new version's live signer
// is provably that same publisher; anything else is refused and remembered instead of silently
// inherited.

internal sealed class UpdateFollower
{
    private readonly HashSet<string> _refused = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This one lock guards both _refused and _signers. It is only held for dictionary access and
    /// never across an await, because signature reads happen outside it.
    /// </summary>
    private readonly Lock _gate = new();

    public bool Refused(string path)
    {
        using Lock.Scope guard = _gate.EnterScope();
        return _refused.Contains(path);
    }

    public static bool IsNewVersionOfIntent(RuleSnapshot? snapshot, string path)
    {
        // A null snapshot counts as having no rules.
        return (snapshot?.Rules ?? []).Any(rule =>
            rule.Id.StartsWith(IntentStore.Prefix, StringComparison.Ordinal) &&
            VersionFamily.AreSiblings(rule.Program, path));
    }

    public async Task<FirewallChange[]> PlanAsync(RuleSnapshot snapshot, Func<string, CancellationToken, Task<(string Subject, string Status)>> readSignature, CancellationToken token)
    {
        // Every outbound program counts, not only the editable intent rules, so a sibling already
        // named by any outbound rule gets nothing new. Adding to this set later stops a second
        // rule of the same family from covering that path again.
        HashSet<string> covered = snapshot.Rules
            .Where(rule => rule.Direction == "Outbound")
            .Select(rule => rule.Program)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        RuleData[] rules = snapshot.Rules
            .Where(rule => rule.Editable &&
                rule.Direction == "Outbound" &&
                rule.Id.StartsWith(IntentStore.Prefix, StringComparison.Ordinal) &&
                Path.IsPathFullyQualified(rule.Program))
            .ToArray();

        // Finds the next free occurrence for each rule name. For example, ids with name "app" and
        // occurrences 0 and 2 give nextOccurrence["app"] = 3, so new rules start at "app-3" and leave
        // gaps unfilled.
        Dictionary<string, int> nextOccurrence = new(StringComparer.Ordinal);
        foreach (RuleData rule in rules)
        {
            (string name, int occurrence) = Parse(rule.Id);
            nextOccurrence[name] = Math.Max(nextOccurrence.GetValueOrDefault(name), occurrence + 1);
        }

        List<FirewallChange> changes = [];
        foreach (RuleData rule in rules)
        {
            foreach (string sibling in VersionFamily.Siblings(rule.Program))
            {
                if (covered.Contains(sibling))
                {
                    continue;
                }

                // The executable at a path an allowing definition covers, signed by somebody
                // else, is an identity swap: refused and remembered.
                if (rule.Action == "Allow" && !await SameSignerAsync(rule.Program, sibling, readSignature, token).ConfigureAwait(false))
                {
                    using (_gate.EnterScope())
                    {
                        _refused.Add(sibling);
                    }

                    continue;
                }

                // Definitions that do not allow extend to siblings without any signer check.
                covered.Add(sibling);
                (string name, _) = Parse(rule.Id);
                RuleEdit definition = RuleEdit.From(rule) with { Program = sibling };
                definition.Validate();
                // Each covered path gets its own occurrence, never the same `-{rule}-0`.
                changes.Add(new FirewallChange(IntentExpansion.RuleId(name, nextOccurrence[name]++), null, definition, false));
                // Stops after 80 changes. Siblings not reached are neither covered nor refused by
                // this call.
                if (changes.Count == 80)
                {
                    return changes.ToArray();
                }
            }
        }

        return changes.ToArray();
    }

    /// <summary>
    /// The caller must pass an id that starts with IntentStore.Prefix, because the prefix is sliced
    /// off unchecked. After the prefix, "app-2" gives ("app", 2) and "app" gives ("app", 0).
    /// NumberStyles.None rejects signs and spaces, so "app-x" stays whole with occurrence 0.
    /// </summary>
    internal static (string Name, int Occurrence) Parse(string ruleId)
    {
        string inner = ruleId[IntentStore.Prefix.Length..];
        int separator = inner.LastIndexOf('-');
        return separator > 0 && int.TryParse(inner[(separator + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int occurrence)
            ? (inner[..separator], occurrence)
            : (inner, 0);
    }

    private async Task<bool> SameSignerAsync(string original, string candidate, Func<string, CancellationToken, Task<(string Subject, string Status)>> readSignature, CancellationToken token)
    {
        string trusted = await SignerAsync(original, readSignature, token).ConfigureAwait(false);
        string next = await SignerAsync(candidate, readSignature, token).ConfigureAwait(false);
        // An unsigned original never matches: a family of executables without publisher
        // identity could otherwise silently take one stable grant.
        return trusted.Length > 0 && trusted.Equals(next, StringComparison.Ordinal);
    }

    // Bounded by file write time so the periodic scan does not ask Authenticode about the same
    // executables again and again. The cache is tiny and drops everything if it ever reaches
    // the cap; a miss only costs one signature read.
    private readonly Dictionary<string, (DateTime Modified, string Signer)> _signers = new(StringComparer.OrdinalIgnoreCase);

    private async Task<string> SignerAsync(string path, Func<string, CancellationToken, Task<(string Subject, string Status)>> readSignature, CancellationToken token)
    {
        // A missing file has no signer. As the original, it fails the match in SameSignerAsync.
        if (!File.Exists(path))
        {
            return string.Empty;
        }

        // The cache key is the path plus its write time, so rewriting the file forces a fresh
        // read. Empty results are cached as well.
        DateTime written = File.GetLastWriteTimeUtc(path);
        using (_gate.EnterScope())
        {
            if (_signers.TryGetValue(path, out (DateTime Modified, string Signer) cached) && cached.Modified == written)
            {
                return cached.Signer;
            }
        }

        (string signer, string status) = await readSignature(path, token).ConfigureAwait(false);
        // Only a status that starts with "Valid" yields a signer. Every other status gives an
        // empty signer, which never matches.
        string result = status.StartsWith("Valid", StringComparison.Ordinal) ? signer : string.Empty;
        using (_gate.EnterScope())
        {
            // When the cache reaches 1024 entries, it is cleared entirely instead of evicting
            // single entries.
            if (_signers.Count >= 1024)
            {
                _signers.Clear();
            }

            _signers[path] = (written, result);
        }

        return result;
    }
}
