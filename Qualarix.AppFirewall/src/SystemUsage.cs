using System.Runtime.InteropServices;
using Qualarix.AppFirewall.Core;
using Windows.Networking.Connectivity;

namespace Qualarix.AppFirewall;

/// <summary>
/// Network use of one program as Windows recorded it. Path is the program's file when Windows named
/// one, else ""; Id is what Windows named it by (a package family name for packaged apps).
/// </summary>
public sealed record SystemUsageRow(string Path, string Id, string Name, long BytesSent, long BytesReceived);

/// <summary>
/// Rows are summed over every connection profile; Errors holds why a profile could not be read,
/// so an incomplete result is told apart from a quiet one in the report.
/// </summary>
public sealed record SystemUsageResult(SystemUsageRow[] Rows, string[] Errors);

/// <summary>
/// Reads the per-program data usage Windows keeps for its Settings page, which covers programs the
/// service never saw (before install, or while it was stopped).
/// </summary>
public static class SystemUsage {
	[DllImport("shell32.dll")]
	static extern int SHGetKnownFolderPath(in Guid folder, uint flags, nint token, out nint path);

	public static async Task<SystemUsageResult> ReadAsync(DateTimeOffset from, DateTimeOffset to,
		CancellationToken token) {
		var rows = new Dictionary<string, SystemUsageRow>(StringComparer.OrdinalIgnoreCase);
		var errors = new List<string>();
		IReadOnlyList<ConnectionProfile> profiles;
		try {
			profiles = NetworkInformation.GetConnectionProfiles();
		} catch(Exception ex) when(ex is not OperationCanceledException) {
			// Usage is extra information: a Windows that can't give it leaves the lists to the
			// service's own records.
			return new([], [ex.Message]);
		}
		// Roaming and shared states are both counted, so every byte of every profile is included.
		var states = new NetworkUsageStates { Roaming = TriStates.DoNotCare, Shared = TriStates.DoNotCare };
		foreach(var profile in profiles) {
			IReadOnlyList<AttributedNetworkUsage> usage;
			try {
				usage = await profile.GetAttributedNetworkUsageAsync(from, to, states).AsTask(token);
			} catch(Exception ex) when(ex is not OperationCanceledException) {
				errors.Add(profile.ProfileName + ": " + ex.Message);
				continue;
			}
			foreach(var item in usage) {
				var id = item.AttributionId ?? "";
				if(id.Length == 0) continue;
				var sent = (long)item.BytesSent;
				var received = (long)item.BytesReceived;
				// The same program on several profiles (Wi-Fi, then Ethernet) is one row.
				rows[id] = rows.TryGetValue(id, out var known)
					? known with { BytesSent = known.BytesSent + sent, BytesReceived = known.BytesReceived + received }
					: new SystemUsageRow(FilePath(id), id, item.AttributionName ?? "", sent, received);
			}
		}
		return new([.. rows.Values], [.. errors]);
	}

	/// <summary>
	/// Windows names desktop programs by a known folder and the rest of the path
	/// ("{GUID}\Vendor\app.exe") or by a full path; packages by family name, which is no path.
	/// </summary>
	static string FilePath(string id) {
		if(id.Length > 38 && id[0] == '{' && id[38] == '\\' && Guid.TryParse(id[..38], out var folder)) {
			var result = SHGetKnownFolderPath(folder, 0, 0, out var text);
			// The buffer is the caller's to free whether the call succeeded or not.
			try {
				return result == 0 ? Path.Combine(Marshal.PtrToStringUni(text) ?? "", id[39..]) : "";
			} finally {
				Marshal.FreeCoTaskMem(text);
			}
		}
		return Path.IsPathFullyQualified(id) && !PackageIdentity.IsFamilyName(id) ? id : "";
	}
}
