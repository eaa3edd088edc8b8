/*
 * Immutable description of where to connect and which fingerprint to expect.
 */
using Cytevio.Shared;

namespace Cytevio.Client;

/// <summary>Cible de connexion : clé locale, identité du serveur, adresse et empreinte épinglée.</summary>
public sealed record ConnectionTarget(
    string Key,
    string? ServerId,
    string Name,
    string Host,
    int Port,
    string Fingerprint)
{
    /// <summary>
    /// The server id is used as both the local key and the identity, and the discovered address
    /// becomes the host.
    /// </summary>
    public static ConnectionTarget FromDiscovery(DiscoveredServer s) =>
        new(s.Info.ServerId, s.Info.ServerId, s.Info.Name, s.Address.ToString(), s.Info.Port, s.Info.Fingerprint);
}
