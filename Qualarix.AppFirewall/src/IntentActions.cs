using System.Globalization;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall;

/// <summary>
/// Sets or removes the user's choice for one program, package or folder. The firewall rules are
/// written first, through the service's batch, and the intents file only after they succeeded, so a
/// failed write leaves the file as it was.
/// </summary>
public static class IntentActions {
	// Load, change and save of the intents file run under one lock, so two choices made at once in
	// this process (two prompt windows) don't drop each other.
	static readonly object Gate = new();

	/// <summary>
	/// allow true or false replaces any intent for kind/target by an allow or a block intent; null
	/// removes the intent and its rules. Returns the intents as saved.
	/// </summary>
	public static async Task<IntentDocument> SetAsync(IServiceClient service, RuleSnapshot snapshot,
		string kind, string target, string title, bool? allow, string warning, CancellationToken token) {
		var (current, intent, changes) = await Task.Run(() => {
			var current = ViewBuilder.TargetIntent(IntentStore.Load().Intents, kind, target);
			var changes = new List<FirewallChange>();
			// Rules already gone from the firewall need no removal; a change without an edit
			// deletes its rule.
			foreach(var id in current?.RuleIds ?? [])
				if(snapshot.Rules.FirstOrDefault(rule => rule.Editable && rule.Id == id) is { } rule)
					changes.Add(new FirewallChange(id, rule, null));
			NetworkIntent? intent = null;
			if(allow is { } value) {
				string[] programs = kind switch {
					IntentKind.Package => [PackageSid(target)],
					IntentKind.Folder => IntentExpansion.EnumeratePrograms(target),
					_ => [target],
				};
				intent = new NetworkIntent {
					Kind = kind, Target = target, Title = title, Allow = value, Warning = warning
				};
				changes.AddRange(IntentExpansion.Append(intent, programs));
			}
			return (current, intent, changes);
		}, token);
		// The service takes at most 80 changes a request; the removals come first.
		foreach(var chunk in changes.Chunk(80))
			await service.RequestAsync<BatchResult>("batch", new BatchRequest(chunk), token);
		return await Task.Run(() => {
			lock(Gate) {
				// Reloaded, so choices another process saved meanwhile are kept.
				var document = IntentStore.Load();
				document.Intents.RemoveAll(item => item.Id == current?.Id || item.Id == intent?.Id);
				if(intent is not null) document.Intents.Insert(0, intent);
				IntentStore.Save(document);
				return document;
			}
		}, token);
	}

	/// <summary>
	/// A package rule with no SID would match every program, so a package that gives none gets no
	/// rule.
	/// </summary>
	public static string PackageSid(string familyName) {
		var sid = PackageIdentity.Sid(familyName);
		return sid.Length > 0 ? sid : throw new IOException(string.Format(CultureInfo.CurrentCulture,
			Properties.Resources.PackageSidUnavailable, familyName));
	}
}
