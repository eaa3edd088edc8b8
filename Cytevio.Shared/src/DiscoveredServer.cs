/*
 * One server found by discovery: its announcement and the address its answer came from.
 */
using System.Net;

namespace Cytevio.Shared;

public sealed record DiscoveredServer(DiscoveryAnnouncement Info, IPAddress Address)
{
    /// <summary>Adresse TCP du serveur, « adresse:port ».</summary>
    public string Endpoint => $"{Address}:{Info.Port}";

    public string ShortFingerprint => Info.Fingerprint is { } f ? CertFingerprint.Short(f) : "";
}
