namespace Qualarix.Persistence;

public sealed record PeerVersionRequirement(
    string PeerDisplayName,
    string MinimumPeerVersion,
    string? DownloadUrl = null);

/// <summary>
/// A passing decision has neither Message nor DownloadUrl; a refusal has a Message and carries
/// the requirement's optional link, so DownloadUrl may still be null.
/// </summary>
public sealed record PeerVersionDecision(
    bool Allowed,
    string? Message,
    string? DownloadUrl);

public sealed record ProductDataPreparation(
    bool PreviewDataReset,
    IReadOnlyList<string> OlderStableGenerations,
    bool PreviewDirectoryPresent);
