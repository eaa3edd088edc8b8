/*
 * Turns a connection target into an authenticated client and maps failures to French user
 * messages. RefreshAddressAsync can first update a target's host and port through network
 * discovery while keeping its key, id, name and fingerprint. ConnectAsync then opens a connection
 * pinned to the target's fingerprint and authenticates, disposing the client if authentication
 * throws so that no unauthenticated connection is returned.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using Cytevio.Shared;

namespace Cytevio.Client;

/// <summary>
/// Établit une session authentifiée : connexion TLS épinglée, puis authentification.
/// </summary>
public static class Connector
{
    /// <summary>An updated stable endpoint from a nearby server, without changing its pinned identity.</summary>
    public static async Task<ConnectionTarget> RefreshAddressAsync(ConnectionTarget t)
    {
        // Without a server id, no discovery reply can be matched, so the target is returned
        // unchanged.
        if (t.ServerId is null)
        {
            return t;
        }

        // A host written as a literal IP address is passed to discovery as a hint, while a host
        // name gives no hint.
        IEnumerable<IPAddress> hints = IPAddress.TryParse(t.Host, out var ip)
            ? new[] { ip }
            : Array.Empty<IPAddress>();

        var nearby = await ServerDiscovery.DiscoverAsync(
            45454,
            TimeSpan.FromSeconds(1.2),
            hints,
            true);

        // When no reply carries the same id, the previous host and port are kept.
        return nearby.FirstOrDefault(server => server.Info.ServerId == t.ServerId) is { } found
            ? t with { Host = found.Address.ToString(), Port = found.Info.Port }
            : t;
    }

    public static async Task<(CytevioClient Client, AuthOk Auth)> ConnectAsync(
        ConnectionTarget t, string type, object request)
    {
        var client = await CytevioClient.ConnectAsync(t.Host, t.Port, t.Fingerprint);
        try
        {
            var auth = await client.AuthenticateAsync(type, request);
            return (client, auth);
        }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
    }

    public static string Describe(Exception ex) => ex switch
    {
        AuthenticationFailedException a => a.Message,
        FingerprintMismatchException => "L'identité du serveur ne correspond pas à celle attendue (empreinte différente).",
        SocketException => "Serveur injoignable. Vérifiez qu'il est démarré et que le pare-feu autorise Cytevio.",
        OperationCanceledException or TimeoutException => "Le serveur ne répond pas (délai dépassé).",
        AuthenticationException => "Échec de l'établissement de la connexion sécurisée.",
        IOException => "La connexion a été interrompue.",
        _ => ex.Message
    };
}
