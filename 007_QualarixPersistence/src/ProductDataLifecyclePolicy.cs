namespace Qualarix.Persistence;

public sealed record PeerVersionRequirement(
    string PeerDisplayName,
    string MinimumPeerVersion,
    string? DownloadUrl = null);

/// <summary>
/// DownloadUrl is non-nullable here, unlike the optional link on PeerVersionRequirement.
/// </summary>
public sealed record PeerVersionDecision(
    bool Allowed,
    string Message,
    string DownloadUrl);

public sealed record ProductDataPreparation(
    bool PreviewDataReset,
    IReadOnlyList<string> OlderStableGenerations,
    bool PreviewDirectoryPresent);
