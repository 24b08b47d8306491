using System.Globalization;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall;

/// <summary>
/// Turns what was read (intents, usage, history, status, rules) into display rows. Each function
/// depends only on its arguments and runs off the UI thread; names and icons come from
/// ProgramInfoCache, which is safe to use from any thread.
/// </summary>
internal static class ViewBuilder {
	/// <summary>
	/// Joins Windows' usage records with the service's history and live totals into one entry per
	/// program (by path) or package (by family name). Windows and the service count the same
	/// bytes, so the larger figure is kept rather than the sum. The returned sample holds the live
	/// totals, to be passed back as previous with the seconds since this call.
	/// </summary>
	public static (ProgramUsage[] Programs, Dictionary<string, (long Blocked, long Allowed)> Sample) Usage(
		SystemUsageResult system, HistoryResponse history, StatusResponse? live,
		Dictionary<string, (long Blocked, long Allowed)> previous, double seconds) {
		var entries = new Dictionary<string, UsageEntry>(StringComparer.OrdinalIgnoreCase);
		UsageEntry? Entry(string path, string id) {
			// A row without a path counts only when it names a package; other ids (system
			// buckets) have nothing the user could allow or block.
			var (kind, key) = path.Length > 0 ? ("program", path)
				: PackageIdentity.IsFamilyName(id) ? ("package", id) : ("", "");
			if(key.Length == 0) return null;
			if(!entries.TryGetValue(key, out var entry)) entries[key] = entry = new UsageEntry(key, kind);
			return entry;
		}
		foreach(var row in system.Rows)
			if(Entry(row.Path, row.Id) is { } entry) {
				entry.SystemSent += row.BytesSent;
				entry.SystemReceived += row.BytesReceived;
				entry.HasUsage = true;
			}
		foreach(var row in history.Usage)
			if(Entry(row.Path, row.Id) is { } entry) {
				entry.JournalSent += row.BytesSent;
				entry.JournalReceived += row.BytesReceived;
				entry.HasUsage = true;
				entry.Seen(row.Last, "");
			}
		foreach(var domain in history.Domains)
			Entry(domain.Path, "")?.Seen(domain.Last, "");
		foreach(var observation in history.Blocked.Select(blocked => blocked.Event).Concat(live?.Recent ?? []))
			Entry(observation.Identity.Path, "")?.Seen(observation.Time, observation.Identity.Signer);
		var sample = new Dictionary<string, (long Blocked, long Allowed)>(StringComparer.OrdinalIgnoreCase);
		foreach(var total in live?.Totals ?? []) {
			sample[total.Path] = (total.Blocked, total.Allowed);
			// A total whose key is no file path has nothing to allow or block: it only feeds the
			// live rates.
			if(!entries.TryGetValue(total.Path, out var entry))
				entries[total.Path] = entry = new UsageEntry(total.Path,
					Path.IsPathFullyQualified(total.Path) ? "program" : "");
			var before = previous.GetValueOrDefault(total.Path);
			// Counters only grow within an epoch; a smaller value is a restart the epoch check
			// has not seen yet.
			var blocked = seconds > 0 ? Math.Max(0, total.Blocked - before.Blocked) / seconds : 0;
			var allowed = seconds > 0 ? Math.Max(0, total.Allowed - before.Allowed) / seconds : 0;
			entry.Rate = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RateFormat,
				blocked, allowed);
		}
		ProgramUsage[] programs = [.. entries.Values.Select(entry => new ProgramUsage(entry.Key, entry.Kind,
			entry.Signer, Math.Max(entry.SystemSent, entry.JournalSent),
			Math.Max(entry.SystemReceived, entry.JournalReceived), entry.HasUsage, entry.Rate,
			entry.Latest == default ? "" : Display.Time(entry.Latest)))];
		return (programs, sample);
	}

	public static ViewState Build(ViewInputs input) {
		var intents = input.Intents;
		var usage = input.Programs.ToDictionary(program => program.Key, StringComparer.OrdinalIgnoreCase);
		var cards = new Dictionary<string, ProgramCard>(StringComparer.Ordinal);
		void Add(string kind, string target, NetworkIntent? intent) {
			var key = kind + "|" + target.ToUpperInvariant();
			if(cards.ContainsKey(key)) return;
			var info = kind switch {
				IntentKind.Package => ProgramInfoCache.Package(target),
				IntentKind.Folder => null,
				_ => ProgramInfoCache.Program(target),
			};
			// A program's usage includes the earlier versions its intent followed.
			var used = (intent?.Kind == IntentKind.Program ? intent.Programs.Append(target) : [target])
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.Select(path => usage.GetValueOrDefault(path)).OfType<ProgramUsage>().ToArray();
			long sent = used.Sum(item => item.Sent), received = used.Sum(item => item.Received);
			var title = intent?.Title is { Length: > 0 } named ? named
				: info?.Name ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(target));
			string[] description = kind == IntentKind.Folder ? [target] : [
				used.Any(item => item.HasUsage) ? ProgramUsage.Traffic(sent, received) : Properties.Resources.NoUsage,
				.. used.Select(item => item.Signer).Where(text => text.Length > 0).Take(1),
				.. used.Select(item => item.Latest).Where(text => text.Length > 0).Take(1)];
			var allowed = EffectiveAllowed(intents, input.AskMode, kind, target);
			cards[key] = new ProgramCard(key, kind, title, string.Join(" · ", description), allowed,
				// A folder can only be unblocked here; blocking one goes through Block a folder.
				input.ServiceReady && (kind != IntentKind.Folder || !allowed), target,
				intent ?? new NetworkIntent { Id = "", Kind = kind, Target = target, Title = title, Allow = allowed },
				kind == IntentKind.Folder ? ProgramInfoCache.Folder(target) : info!.Icon,
				// The user's own choices come first, then programs by how much they used.
				Section: intent is null ? 1 : 0, Rank: -(sent + received));
		}
		foreach(var intent in intents.Where(intent => IntentKind.IsKnown(intent.Kind)))
			Add(intent.Kind, intent.Target, intent);
		foreach(var program in input.Programs.Where(program => program.Kind is IntentKind.Program or IntentKind.Package))
			if(TargetIntent(intents, program.Kind, program.Key) is null)
				Add(program.Kind, program.Key, null);
		var query = input.Query;
		bool Matches(params string[] texts) => query.Length == 0 || texts.Any(text =>
			CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, query, CompareOptions.IgnoreCase) >= 0);
		ProgramRow[] programs = [.. cards.Values.Where(card => Matches(card.Title, card.Target))];

		RateRow[] rates = [.. input.Programs.Where(program => program.Rate.Length > 0)
			.Select(program => new RateRow(program.Key, Name(program.Kind, program.Key), program.Rate))];

		var recent = input.Live?.Recent ?? [];
		ConnectionRow[] connections = [.. Connections(input.Blocked.Select(blocked => blocked.Event).Concat(recent))
			.Where(row => Matches(row.Program, row.Destination))];

		ChangeRow[] changes = [.. input.Changes.Select(change => new ChangeRow(change.Id, change.Time,
			Display.Time(change.Time), Display.Change(change), Display.State(change.State), change))];

		string[] off = [.. (input.Rules?.Profiles ?? [])
			.Where(profile => profile.Enabled.Equals("False", StringComparison.OrdinalIgnoreCase))
			.Select(profile => profile.Name)];

		return new ViewState(programs, rates, connections, changes, off, Detail(input, usage));
	}

	static DetailView? Detail(ViewInputs input, Dictionary<string, ProgramUsage> usage) {
		if(input.DetailPath is not { } path) return null;
		var info = ProgramInfoCache.Program(path);
		var covering = TargetIntent(input.Intents, IntentKind.Program, path) ?? FolderCovering(input.Intents, path);
		// The firewall's own rules for this program; the rules of this app's intents are shown
		// as the allow switch instead.
		OtherRuleCard[] rules = [.. (input.Rules?.Rules ?? [])
			.Where(rule => !rule.Id.StartsWith(IntentExpansion.RuleIdPrefix, StringComparison.Ordinal)
				&& string.Equals(rule.Program, path, StringComparison.OrdinalIgnoreCase))
			.Select(Display.OtherRule)];
		// Until the program's own history arrives, the period's history stands in for it.
		var domains = input.Detail?.Domains
			?? [.. input.Domains.Where(domain => string.Equals(domain.Path, path, StringComparison.OrdinalIgnoreCase))];
		var blocked = input.Detail?.Blocked.Select(item => item.Event)
			?? input.Blocked.Select(item => item.Event)
				.Where(item => string.Equals(item.Identity.Path, path, StringComparison.OrdinalIgnoreCase));
		// One row per domain, as the list is keyed by it.
		DomainRow[] domainRows = [.. domains.GroupBy(domain => domain.Domain, StringComparer.OrdinalIgnoreCase)
			.Select(group => {
				var last = group.Max(domain => domain.Last);
				return new DomainRow(group.Key, group.Sum(domain => domain.Count), last, Display.Time(last));
			})];
		return new DetailView(info.Name, info.Publisher, info.Icon,
			EffectiveAllowed(input.Intents, input.AskMode, IntentKind.Program, path), input.ServiceReady,
			covering?.Warning ?? "", usage.GetValueOrDefault(path)?.UsageText ?? Properties.Resources.NoUsage,
			rules, domainRows, [.. Connections(blocked)], input.Detail is not null);
	}

	/// <summary>
	/// A blocked connection reaches the list both from history and from the live status; both
	/// copies get the same key, and the first is kept.
	/// </summary>
	static IEnumerable<ConnectionRow> Connections(IEnumerable<Observation> observations) =>
		observations.Select(item => new ConnectionRow(
				string.Join("|", item.Time.UtcTicks.ToString(CultureInfo.InvariantCulture), item.Kind,
					item.Identity.Path, item.RemoteAddress, item.RemotePort.ToString(CultureInfo.InvariantCulture)),
				item.Time, Display.Time(item.Time),
				item.Identity.Path.Length > 0 ? ProgramInfoCache.Program(item.Identity.Path).Name : item.PackageSid,
				Display.Target(item), Display.Result(item)))
			.DistinctBy(row => row.Key);

	static string Name(string kind, string key) => kind switch {
		IntentKind.Program => ProgramInfoCache.Program(key).Name,
		IntentKind.Package => ProgramInfoCache.Package(key).Name,
		_ => key,
	};

	/// <summary>
	/// Whether the program, package or folder can use the network: its own intent decides, then
	/// for a program a blocked folder holding it; without either, ask mode blocks and normal mode
	/// allows.
	/// </summary>
	public static bool EffectiveAllowed(IEnumerable<NetworkIntent> intents, bool askMode, string kind, string target) {
		if(TargetIntent(intents, kind, target) is { } intent) return intent.Allow;
		if(kind == IntentKind.Program && FolderCovering(intents, target) is { } folder) return folder.Allow;
		return kind == IntentKind.Folder || !askMode;
	}

	/// <summary>
	/// The intent made for this target, or for a program the intent that followed it from an
	/// earlier version; an intent for the exact target wins.
	/// </summary>
	public static NetworkIntent? TargetIntent(IEnumerable<NetworkIntent> intents, string kind, string target) {
		NetworkIntent? covering = null;
		foreach(var intent in intents) {
			if(intent.Kind == kind && intent.Target.Equals(target, StringComparison.OrdinalIgnoreCase)) return intent;
			if(covering is null && IntentExpansion.Covers(intent, kind, target)) covering = intent;
		}
		return covering;
	}

	/// <summary>
	/// The folder intent the program lies in, at any depth; its rules may not cover a program added
	/// since the folder was last synced, but the choice does.
	/// </summary>
	public static NetworkIntent? FolderCovering(IEnumerable<NetworkIntent> intents, string path) =>
		intents.FirstOrDefault(intent => intent.Kind == IntentKind.Folder
			&& (intent.Programs.Contains(path, StringComparer.OrdinalIgnoreCase) || Inside(path, intent.Target)));

	static bool Inside(string path, string folder) {
		folder = Path.TrimEndingDirectorySeparator(folder);
		return folder.Length > 0 && path.Length > folder.Length + 1
			&& path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
			&& (path[folder.Length] == Path.DirectorySeparatorChar || path[folder.Length] == Path.AltDirectorySeparatorChar);
	}

	sealed class UsageEntry(string key, string kind) {
		public string Key { get; } = key;
		public string Kind { get; } = kind;
		public long SystemSent, SystemReceived, JournalSent, JournalReceived;
		public bool HasUsage;
		public string Signer = "";
		public string Rate = "";
		public DateTimeOffset Latest;

		/// <summary>
		/// The newest sighting sets the time; the signer comes from the newest sighting that has one.
		/// </summary>
		public void Seen(DateTimeOffset time, string signer) {
			if(signer.Length > 0 && (time >= Latest || Signer.Length == 0)) Signer = signer;
			if(time > Latest) Latest = time;
		}
	}
}
