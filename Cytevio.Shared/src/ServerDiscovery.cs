/*
 * Finds Cytevio servers over UDP: sends a small probe to each hint address and, when asked, to the
 * broadcast address (CYTEVIO_BROADCAST, else 255.255.255.255), then gathers the announcements that
 * answer until the timeout. Answers that are not Cytevio announcements are skipped, and each
 * server is listed once by its ServerId.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Cytevio.Shared;

public static class ServerDiscovery
{
    public const string Proto = "cytevio";

    private static readonly byte[] Probe = Encoding.UTF8.GetBytes(Proto + "?");

    public static async Task<List<DiscoveredServer>> DiscoverAsync(int port = 45454, TimeSpan? timeout = null,
        IEnumerable<IPAddress>? hints = null, bool broadcast = true)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        var targets = (hints ?? []).ToList();
        if (broadcast)
            targets.Add(IPAddress.Parse(Environment.GetEnvironmentVariable("CYTEVIO_BROADCAST") is { Length: > 0 } b
                ? b : "255.255.255.255"));
        foreach (var address in targets)
            await udp.SendAsync(Probe, new IPEndPoint(address, port));

        var found = new List<DiscoveredServer>();
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(1.5));
        try
        {
            while (true)
            {
                UdpReceiveResult answer;
                // Windows reports an earlier probe's "port unreachable" here: that host has no server.
                try { answer = await udp.ReceiveAsync(cts.Token); }
                catch (SocketException) { continue; }
                DiscoveryAnnouncement? info;
                try { info = JsonSerializer.Deserialize<DiscoveryAnnouncement>(answer.Buffer, Json.Options); }
                catch (JsonException) { continue; }
                if (info?.Proto == Proto && found.All(s => s.Info.ServerId != info.ServerId))
                    found.Add(new DiscoveredServer(info, answer.RemoteEndPoint.Address));
            }
        }
        catch (OperationCanceledException)
        {
            // Le délai est écoulé : on rend ce qui a répondu.
        }
        return found;
    }
}
