/*
 * STAND-IN for the Cytevio server (a separate program, not part of this project). It answers
 * discovery probes on UDP 45454 with its announcement and serves the client's frames over TLS on
 * its TCP port: sign-up with the join code, sign-in by password or token, member lists, chat with
 * purge past the retention, and the task board. Members, messages and tasks live in memory; only
 * the certificate and the server id are kept in the data folder. One gate serializes all frames,
 * so every change and the frames it sends happen in order.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Cytevio.Shared;

namespace CytevioServer;

public sealed record ServerOptions(string Name, int Port, string JoinCode, string DataDir, int RetentionDays);

public sealed class StubServer : IAsyncDisposable
{
    private sealed record Member(long Id, string Username, string DisplayName, byte[] Salt, byte[] Hash);

    private sealed class Session(TcpClient tcp, FrameStream frames)
    {
        public TcpClient Tcp { get; } = tcp;
        public FrameStream Frames { get; } = frames;
        public long? UserId { get; set; }
        public string? Token { get; set; }
    }

    private readonly ServerOptions _options;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<Member> _members = [];
    private readonly Dictionary<string, long> _tokens = [];
    private readonly List<ChatMessageDto> _messages = [];
    private readonly Dictionary<long, TaskDto> _tasks = [];
    private readonly List<Session> _sessions = [];
    private UdpClient? _udp;
    private long _lastId;

    public StubServer(ServerOptions options)
    {
        _options = options;
        Directory.CreateDirectory(options.DataDir);
        var pfx = Path.Combine(options.DataDir, "server.pfx");
        var idFile = Path.Combine(options.DataDir, "server-id.txt");
        if (!File.Exists(pfx))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var created = new CertificateRequest("CN=CytevioServer", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
            File.WriteAllText(idFile, Guid.NewGuid().ToString("N"));
        }
        _certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        ServerId = File.ReadAllText(idFile).Trim();
        Fingerprint = CertFingerprint.Of(_certificate);
        _listener = new TcpListener(IPAddress.Any, options.Port);
    }

    public string Name => _options.Name;
    public string ServerId { get; }
    public string Fingerprint { get; }
    /// <summary>Port TCP réel, une fois démarré (le port 0 en choisit un libre).</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 45454));
        _ = AcceptLoopAsync();
        _ = DiscoveryLoopAsync(_udp);
        _ = PurgeLoopAsync();
    }

    private async Task DiscoveryLoopAsync(UdpClient udp)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var probe = await udp.ReceiveAsync(_stop.Token);
                var info = new DiscoveryAnnouncement(ServerDiscovery.Proto, 1, ServerId, Name, Port, Fingerprint);
                await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(info, Json.Options), probe.RemoteEndPoint);
            }
            catch (SocketException) { /* sonde suivante */ }
            catch (Exception) { return; }
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(tcp);
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        Session? session = null;
        try
        {
            var ssl = new SslStream(tcp.GetStream());
            await ssl.AuthenticateAsServerAsync(_certificate);
            session = new Session(tcp, new FrameStream(ssl));
            while (await session.Frames.ReadAsync(_stop.Token) is { } frame)
            {
                await _gate.WaitAsync();
                try
                {
                    if (!await HandleAsync(session, frame)) break;
                }
                finally { _gate.Release(); }
            }
        }
        catch (Exception) { /* connexion perdue ou trame illisible */ }
        finally
        {
            tcp.Dispose();
            if (session?.UserId is { } id)
            {
                await _gate.WaitAsync();
                try
                {
                    _sessions.Remove(session);
                    if (!IsOnline(id)) await SendUsersAsync();
                }
                finally { _gate.Release(); }
            }
        }
    }

    /// <summary>Traite une trame ; faux quand la connexion doit se fermer.</summary>
    private async Task<bool> HandleAsync(Session session, Envelope frame)
    {
        if (session.UserId is not { } me)
        {
            if (frame.Type == PacketTypes.Register) await RegisterAsync(session, frame.Read<RegisterRequest>());
            else if (frame.Type == PacketTypes.Login) await LoginAsync(session, frame.Read<LoginRequest>());
            return true;
        }

        var now = DateTimeOffset.UtcNow;
        switch (frame.Type)
        {
            case PacketTypes.Logout:
                _tokens.Remove(session.Token!);
                return false;
            case PacketTypes.Ping:
                await session.Frames.SendAsync(PacketTypes.Pong, null);
                break;
            case PacketTypes.ChatSend:
                var send = frame.Read<ChatSendDto>();
                if (string.IsNullOrWhiteSpace(send.Text))
                    return await RefuseAsync(session, "Le message est vide.");
                var message = new ChatMessageDto(++_lastId, me, send.To, send.Text, now);
                _messages.Add(message);
                await SendAsync(PacketTypes.ChatMessage, message,
                    s => send.To is null || s.UserId == me || s.UserId == send.To);
                break;
            case PacketTypes.TaskCreate:
                var create = frame.Read<TaskCreateDto>();
                if (string.IsNullOrWhiteSpace(create.Title))
                    return await RefuseAsync(session, "Le titre de la tâche est obligatoire.");
                var status = create.Status ?? "todo";
                var last = _tasks.Values.Where(t => t.Status == status).Select(t => t.Position).DefaultIfEmpty(0).Max();
                await SaveTaskAsync(new TaskDto(++_lastId, create.Title.Trim(), create.Notes ?? "", status, last + 1,
                    create.AssigneeId, create.Due, me, now, now, status == "done" ? now : null));
                break;
            case PacketTypes.TaskUpdate:
                var update = frame.Read<TaskUpdateDto>();
                if (!_tasks.TryGetValue(update.Id, out var edited))
                    return await RefuseAsync(session, "Tâche introuvable.");
                if (string.IsNullOrWhiteSpace(update.Title))
                    return await RefuseAsync(session, "Le titre de la tâche est obligatoire.");
                await SaveTaskAsync(edited with { Title = update.Title.Trim(), Notes = update.Notes,
                    AssigneeId = update.AssigneeId, Due = update.Due, UpdatedAt = now });
                break;
            case PacketTypes.TaskMove:
                var move = frame.Read<TaskMoveDto>();
                if (!_tasks.TryGetValue(move.Id, out var moved))
                    return await RefuseAsync(session, "Tâche introuvable.");
                await SaveTaskAsync(moved with { Status = move.Status, Position = move.Position, UpdatedAt = now,
                    DoneAt = move.Status == "done" ? moved.DoneAt ?? now : null });
                break;
            case PacketTypes.TaskDelete:
                var delete = frame.Read<TaskIdDto>();
                if (!_tasks.Remove(delete.Id))
                    return await RefuseAsync(session, "Tâche introuvable.");
                await SendAsync(PacketTypes.TaskDeleted, delete);
                break;
        }
        return true;
    }

    private async Task RegisterAsync(Session session, RegisterRequest request)
    {
        if (request.JoinCode != _options.JoinCode)
            await session.Frames.SendAsync(PacketTypes.AuthError, new AuthError("Code d'inscription invalide."));
        else if (_members.Any(m => m.Username.Equals(request.Username, StringComparison.OrdinalIgnoreCase)))
            await session.Frames.SendAsync(PacketTypes.AuthError, new AuthError("Cet identifiant est déjà utilisé."));
        else
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var member = new Member(++_lastId, request.Username, request.DisplayName, salt, Hash(request.Password, salt));
            _members.Add(member);
            await SignInAsync(session, member);
        }
    }

    private async Task LoginAsync(Session session, LoginRequest request)
    {
        var member = request.Token is { } token
            ? _members.FirstOrDefault(m => _tokens.GetValueOrDefault(token) == m.Id)
            : _members.FirstOrDefault(m => m.Username.Equals(request.Username, StringComparison.OrdinalIgnoreCase)
                                           && CryptographicOperations.FixedTimeEquals(m.Hash, Hash(request.Password ?? "", m.Salt)));
        if (member is null)
            await session.Frames.SendAsync(PacketTypes.AuthError, new AuthError(request.Token is null
                ? "Identifiant ou mot de passe incorrect."
                : "Session expirée : reconnectez-vous."));
        else
            await SignInAsync(session, member);
    }

    private async Task SignInAsync(Session session, Member member)
    {
        session.UserId = member.Id;
        session.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _tokens[session.Token] = member.Id;
        _sessions.Add(session);
        var cutoff = DateTimeOffset.UtcNow.AddDays(-_options.RetentionDays);
        await session.Frames.SendAsync(PacketTypes.AuthOk, new AuthOk(Name, ServerId, _options.RetentionDays,
            ToDto(member), session.Token, _members.Select(ToDto).ToList(),
            _messages.Where(m => m.SentAt >= cutoff && (m.To is null || m.To == member.Id || m.From == member.Id)).ToList(),
            _tasks.Values.OrderBy(t => t.Position).ToList()));
        await SendUsersAsync();
    }

    private async Task PurgeLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromMinutes(1), _stop.Token); }
            catch (OperationCanceledException) { return; }
            await _gate.WaitAsync();
            try
            {
                var cutoff = DateTimeOffset.UtcNow.AddDays(-_options.RetentionDays);
                if (_messages.RemoveAll(m => m.SentAt < cutoff) > 0)
                    await SendAsync(PacketTypes.ChatPurge, new ChatPurgeDto(cutoff));
            }
            finally { _gate.Release(); }
        }
    }

    private async Task SaveTaskAsync(TaskDto task)
    {
        _tasks[task.Id] = task;
        await SendAsync(PacketTypes.TaskUpsert, task);
    }

    private async Task<bool> RefuseAsync(Session session, string message)
    {
        await session.Frames.SendAsync(PacketTypes.Error, new ErrorDto(message));
        return true;
    }

    private Task SendUsersAsync() => SendAsync(PacketTypes.Users, new UserListDto(_members.Select(ToDto).ToList()));

    /// <summary>Envoie une trame aux membres connectés ; une connexion morte est laissée à sa propre boucle.</summary>
    private async Task SendAsync(string type, object data, Func<Session, bool>? to = null)
    {
        foreach (var session in _sessions.Where(to ?? (_ => true)).ToList())
        {
            try { await session.Frames.SendAsync(type, data); }
            catch (Exception) { /* déconnecté */ }
        }
    }

    private bool IsOnline(long id) => _sessions.Any(s => s.UserId == id);

    private UserDto ToDto(Member m) => new(m.Id, m.Username, m.DisplayName, IsOnline(m.Id));

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        _udp?.Dispose();
        foreach (var session in _sessions.ToList())
            session.Tcp.Dispose();
        return ValueTask.CompletedTask;
    }
}
