/*
 * A client connection to a Cytevio server: TLS over TCP, pinned to the server's certificate
 * fingerprint. ConnectAsync opens it (a null expected fingerprint is trust on first use: the caller
 * confirms Fingerprint), AuthenticateAsync signs in or up. After that, frames are sent with
 * SendAsync, and each frame received is raised by FrameReceived from a background read loop,
 * which starts when the first handler subscribes; Disconnected tells that the server went away.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Cytevio.Shared;

public sealed class CytevioClient : IAsyncDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private readonly FrameStream _frames;
    private readonly CancellationTokenSource _closing = new();
    private Action<Envelope>? _frameReceived;
    private Task? _readLoop;

    private CytevioClient(TcpClient tcp, SslStream ssl, string fingerprint)
    {
        _tcp = tcp;
        _ssl = ssl;
        _frames = new FrameStream(ssl);
        Fingerprint = fingerprint;
    }

    /// <summary>Empreinte du certificat présenté par le serveur.</summary>
    public string Fingerprint { get; }

    /// <summary>La connexion s'est terminée sans que ce client l'ait fermée.</summary>
    public event Action? Disconnected;

    /// <summary>Trame reçue après l'authentification, levée hors du thread de l'interface.</summary>
    public event Action<Envelope> FrameReceived
    {
        add
        {
            _frameReceived += value;
            _readLoop ??= Task.Run(ReadLoopAsync);
        }
        remove => _frameReceived -= value;
    }

    public static async Task<CytevioClient> ConnectAsync(string host, int port, string? expectedFingerprint)
    {
        var tcp = new TcpClient();
        try
        {
            using var cts = new CancellationTokenSource(Timeout);
            await tcp.ConnectAsync(host, port, cts.Token);
            string? actual = null;
            var ssl = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) =>
            {
                actual = certificate is null ? null : CertFingerprint.Of(certificate);
                return actual != null && (expectedFingerprint == null || Matches(actual));
            });
            try
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
            }
            catch (AuthenticationException) when (actual != null && expectedFingerprint != null && !Matches(actual))
            {
                throw new FingerprintMismatchException(expectedFingerprint, actual);
            }
            return new CytevioClient(tcp, ssl, actual!);

            bool Matches(string fingerprint) =>
                string.Equals(fingerprint, expectedFingerprint, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>Envoie auth.register ou auth.login et attend la réponse du serveur.</summary>
    public async Task<AuthOk> AuthenticateAsync(string type, object request)
    {
        await _frames.SendAsync(type, request);
        using var cts = new CancellationTokenSource(Timeout);
        while (await _frames.ReadAsync(cts.Token) is { } frame)
        {
            if (frame.Type == PacketTypes.AuthOk)
                return frame.Read<AuthOk>();
            if (frame.Type == PacketTypes.AuthError)
                throw new AuthenticationFailedException(frame.Read<AuthError>().Reason);
        }
        throw new IOException("Connexion fermée par le serveur.");
    }

    public Task SendAsync(string type, object? data = null) => _frames.SendAsync(type, data);

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await _frames.ReadAsync(_closing.Token) is { } frame)
                _frameReceived?.Invoke(frame);
        }
        catch (Exception)
        {
            // Coupure réseau ou trame illisible : la connexion est perdue dans les deux cas.
        }
        if (!_closing.IsCancellationRequested)
            Disconnected?.Invoke();
    }

    public ValueTask DisposeAsync()
    {
        _closing.Cancel();
        _ssl.Dispose();
        _tcp.Dispose();
        return ValueTask.CompletedTask;
    }
}
