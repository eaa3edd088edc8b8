namespace Cytevio.Shared;

/// <summary>
/// Discovery-Paket, mit dem ein Server sich ankuendigt.
/// </summary>
public sealed record DiscoveryAnnouncement(
    string Proto,
    int Version,
    string ServerId,
    string Name,
    int Port,
    string? Fingerprint);
