/*
 * Expands a network intent into per-program outbound firewall rules and keeps the intent's
 * parallel RuleIds and Programs arrays in step, so that RuleIds[i] belongs to Programs[i].
 * EnumeratePrograms collects a folder's executables under a size cap. Append numbers new rules
 * with RuleId and builds their edits with Rule. Adopt pulls rules that carry an intent's id prefix
 * but are not yet listed back into that intent. Diff and Covers compare an intent's programs with
 * other lists or targets.
 */
using System.Globalization;
using Qualarix.AppFirewall.Core.Properties;

namespace Qualarix.AppFirewall.Core;

public static class IntentExpansion
{
    /// <summary>
    /// The scan throws as soon as the 49th executable is found instead of truncating the list, so
    /// callers never get a partial folder.
    /// </summary>
    public const int MaxFolderPrograms = 48;
    public const string RuleIdPrefix = "qualarix-app-firewall-intent-";

    public static string[] EnumeratePrograms(string folder)
    {
        // A relative path is rejected even if it exists, so the scan never depends on the current
        // directory.
        if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
        {
            throw new IOException(Strings.ChooseExistingFolder);
        }
        var found = new List<string>();
        Visit(new DirectoryInfo(folder), 0, found);
        if (found.Count == 0)
        {
            throw new IOException(Strings.FolderHasNoExecutables);
        }

        return [.. found];
    }

    private static void Visit(DirectoryInfo directory, int depth, List<string> found)
    {
        // The root is depth 0, so nine directory levels are scanned. Skipping reparse points keeps
        // links and junctions from being followed, which would otherwise allow cycles.
        if (depth > 8 || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return;
        }

        // A directory's own files are added before its subdirectories are visited, so the result
        // is in depth-first preorder.
        foreach (var file in directory.EnumerateFiles("*.exe"))
        {
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }

            found.Add(file.FullName);
            if (found.Count > MaxFolderPrograms)
            {
                throw new IOException(string.Format(
                    CultureInfo.CurrentCulture, Strings.FolderTooManyProgramsFormat, MaxFolderPrograms));
            }
        }

        foreach (var child in directory.EnumerateDirectories())
        {
            Visit(child, depth + 1, found);
        }
    }

    /// <summary>
    /// For package intents the target goes into the twelfth argument and the second argument
    /// becomes "Any". For other kinds the target is the second argument and the twelfth is empty.
    /// </summary>
    public static RuleEdit Rule(NetworkIntent intent, string target, string displayName)
    {
        ArgumentNullException.ThrowIfNull(intent);
        var action = intent.Allow ? "Allow" : "Block";
        return intent.Kind == "package"
            ? new RuleEdit(displayName, "Any", "Outbound", action, "Any", "Any",
                ["Any"], ["Any"], ["Any"], ["Any"], true, target, "")
            : new RuleEdit(displayName, target, "Outbound", action, "Any", "Any",
                ["Any"], ["Any"], ["Any"], ["Any"], true, "", "");
    }
    /// <summary>
    /// Example: intent "abc", index 7 gives "qualarix-app-firewall-intent-abc-007". Above 999 the
    /// suffix grows to four digits, so ordinal order stops matching numeric order.
    /// </summary>
    public static string RuleId(string intentId, int index) =>
        RuleIdPrefix + intentId + "-" + index.ToString("D3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Remove is deduplicated, but Add is not. Example: intent [A.exe, b.exe] and current [a.exe,
    /// C.exe, c.exe] give Remove [C.exe] and Add [b.exe].
    /// </summary>
    public static (string[] Remove, string[] Add) Diff(
        NetworkIntent intent, IReadOnlyCollection<string> currentPrograms)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(currentPrograms);
        var known = intent.Programs.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var current = currentPrograms.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (
            [.. currentPrograms.Where(program => !known.Contains(program))
                .Distinct(StringComparer.OrdinalIgnoreCase)],
            [.. intent.Programs.Where(program => !current.Contains(program))]);
    }
    /// <summary>
    /// The trailing dash keeps intent "ab" from matching the ids of intent "abc".
    /// </summary>
    public static string RulePrefix(string intentId) => RuleIdPrefix + intentId + "-";

    public static bool Adopt(IntentDocument document, RuleSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(snapshot);
        var changed = false;
        foreach (var intent in document.Intents)
        {
            // Adopting rules into an unknown kind or into misaligned arrays would break the
            // pairing, so those intents are skipped.
            if (!IntentKind.IsKnown(intent.Kind) || intent.RuleIds.Length != intent.Programs.Length)
            {
                continue;
            }
            var known = intent.RuleIds.ToHashSet(StringComparer.Ordinal);
            // Ordinal sorting gives a stable append order. Because ids are zero-padded, this
            // matches numeric order while indices stay below 1000.
            RuleData[] orphans = [.. snapshot.Rules
                .Where(rule => rule.Editable && rule.Id.StartsWith(RulePrefix(intent.Id), StringComparison.Ordinal)
                    && !known.Contains(rule.Id))
                .OrderBy(rule => rule.Id, StringComparer.Ordinal)];
            if (orphans.Length == 0)
            {
                continue;
            }

            intent.RuleIds = [.. intent.RuleIds, .. orphans.Select(rule => rule.Id)];
            // Each adopted rule adds its Package or Program value at the same position as its id,
            // which keeps the arrays aligned.
            intent.Programs = [.. intent.Programs,
                .. orphans.Select(rule => intent.Kind == "package" ? rule.Package : rule.Program)];
            changed = true;
        }

        return changed;
    }

    public static bool Covers(NetworkIntent intent, string kind, string target)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Both kinds can match on Target. Program intents can also match any listed program,
        // ignoring case.
        return intent.Kind == kind && (intent.Target.Equals(target, StringComparison.OrdinalIgnoreCase)
            || (kind == "program" && intent.Programs.Contains(target, StringComparer.OrdinalIgnoreCase)));
    }

    public static string CurrentProgram(NetworkIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (intent.Kind != "program" || intent.Programs.Length <= 1)
        {
            return intent.Target;
        }

        // The last listed program that still exists on disk wins. If none exists, Target is used.
        return intent.Programs.Reverse().FirstOrDefault(File.Exists) ?? intent.Target;
    }

    public static FirewallChange[] Append(NetworkIntent intent, IReadOnlyList<string> programs)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(programs);
        // New ids are numbered from RuleIds.Length, so a mismatch would misnumber them or misalign
        // the arrays.
        if (intent.RuleIds.Length != intent.Programs.Length)
        {
            throw new IOException(Strings.RestrictionRuleCountMismatch);
        }

        var changes = new FirewallChange[programs.Count];
        for (var i = 0; i < programs.Count; i++)
        {
            // Example: with 2 existing rules, appending 3 programs gives suffixes -002, -003 and
            // -004.
            var id = RuleId(intent.Id, intent.RuleIds.Length + i);
            var edit = Rule(intent, programs[i], intent.Kind == "folder"
                ? intent.Title + " · " + Path.GetFileName(programs[i])
                : intent.Title);
            edit.Validate();
            changes[i] = new FirewallChange(id, null, edit, false);
        }

        // The intent is changed only after every edit has passed Validate, so a failure leaves it
        // untouched.
        intent.RuleIds = [.. intent.RuleIds, .. changes.Select(change => change.Id)];
        intent.Programs = [.. intent.Programs, .. programs];
        return changes;
    }
}
