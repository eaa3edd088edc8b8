/*
 * Wraps a discovered server for display in a list. It exposes the server's fields and a badge
 * whose text and colour depend on whether the server was already known.
 */
using System.Windows.Media;
using Cytevio.Shared;

namespace Cytevio.Client;

/// <summary>Entrée de la liste de serveurs (bouton LAN de <see cref="LoginWindow"/>).</summary>
public sealed class ServerItem(DiscoveredServer server, bool known)
{
    public DiscoveredServer Server { get; } = server;
    public string ServerId => Server.Info.ServerId;
    public string Name => Server.Info.Name;
    public string Endpoint => Server.Endpoint;

    public string ShortFingerprint => Server.ShortFingerprint;
    public string Badge => known ? "CONNU" : "NOUVEAU";
    public Brush BadgeBrush => known ? Brushes.SeaGreen : Brushes.DarkOrange;
}
