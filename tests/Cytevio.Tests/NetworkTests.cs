/*
 * Runs the client's networking on loopback against the server stand-in, started once in-process:
 * discovery, the pinned TLS connection, sign-up and sign-in through the client's Connector, the
 * chat frames the main window sends and receives, and finding a server again after a port change.
 */
using System.Net;
using Cytevio.Client;
using Cytevio.Shared;
using CytevioServer;

namespace Cytevio.Tests;

/// <summary>
/// One StubServer is created for the whole "server" collection and disposed after its last test, so
/// every test below talks to the same server and its data.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public StubServer Server { get; private set; } = null!;

    /// <summary>
    /// A new target is built from the running server's id, name, port and fingerprint on each read,
    /// so tests can derive altered copies with a with-expression.
    /// </summary>
    public ConnectionTarget Target => new("test", Server.ServerId, Server.Name, "127.0.0.1", Server.Port, Server.Fingerprint);

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("CYTEVIO_BROADCAST", "127.0.0.1");
        // Port 0 is passed and the real port is read back from Server.Port, and "CODE" is the same
        // code the sign-ups below send. Each run gets its own temporary data path named from a new
        // GUID.
        Server = new StubServer(new ServerOptions("Test", 0, "CODE",
            Path.Combine(Path.GetTempPath(), "cytevio-test-" + Guid.NewGuid().ToString("N")), 30));
        Server.Start();
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => Server.DisposeAsync().AsTask();
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>
/// Tests in one xUnit collection do not run in parallel with each other, so they meet the shared
/// server one at a time.
/// </summary>
[Collection("server")]
public class NetworkTests(ServerFixture fixture)
{
    private StubServer Server => fixture.Server;

    [Fact]
    public async Task Discovery_FindsServerByHint_AndNothingWhereNoneAnswers()
    {
        // With broadcast off, only the loopback hint is queried, and exactly one answer must come
        // back with the server's id and address.
        var found = await ServerDiscovery.DiscoverAsync(hints: [IPAddress.Loopback], broadcast: false);

        var server = Assert.Single(found);
        Assert.Equal(Server.ServerId, server.Info.ServerId);
        Assert.Equal($"127.0.0.1:{Server.Port}", server.Endpoint);

        // Querying another port with a 300 ms window must return an empty list.
        Assert.Empty(await ServerDiscovery.DiscoverAsync(45453, TimeSpan.FromMilliseconds(300), [IPAddress.Loopback], false));
    }

    [Fact]
    public async Task Connect_RefusesOtherFingerprint_AndAcceptsPinnedOne()
    {
        // A connection with a fingerprint other than the server's must throw, and the exception
        // carries the fingerprint the server actually presented.
        var ex = await Assert.ThrowsAsync<FingerprintMismatchException>(() =>
            CytevioClient.ConnectAsync("127.0.0.1", Server.Port, new string('0', 64)));
        Assert.Equal(Server.Fingerprint, ex.Actual);

        // The pinned fingerprint is given in lower case and still accepted, and the client reports
        // it in the server's own form.
        await using var client = await CytevioClient.ConnectAsync("127.0.0.1", Server.Port, Server.Fingerprint.ToLowerInvariant());
        Assert.Equal(Server.Fingerprint, client.Fingerprint);
    }

    [Fact]
    public async Task Connector_SignsUp_SignsInByPasswordAndToken_AndRefusesWrongPassword()
    {
        // Each Connector call returns the open connection and the sign-in result; the connection
        // is disposed at once because only the result is checked.
        var (first, signUp) = await Connector.ConnectAsync(fixture.Target, PacketTypes.Register,
            new RegisterRequest("alice", "Alice", "motdepasse", "CODE"));
        await first.DisposeAsync();
        Assert.Equal("Alice", signUp.Me.DisplayName);

        var (second, byPassword) = await Connector.ConnectAsync(fixture.Target, PacketTypes.Login,
            new LoginRequest("alice", "motdepasse", null));
        await second.DisposeAsync();
        // The token handed out by the password sign-in signs in alone, and it must resolve to the
        // same user id as the sign-up.
        var (third, byToken) = await Connector.ConnectAsync(fixture.Target, PacketTypes.Login,
            new LoginRequest("alice", null, byPassword.Token));
        await third.DisposeAsync();
        Assert.Equal(signUp.Me.Id, byToken.Me.Id);

        // A wrong password throws AuthenticationFailedException, and Describe turns it into the
        // message shown to the user.
        var ex = await Assert.ThrowsAsync<AuthenticationFailedException>(() => Connector.ConnectAsync(fixture.Target,
            PacketTypes.Login, new LoginRequest("alice", "mauvais", null)));
        Assert.Equal("Identifiant ou mot de passe incorrect.", Connector.Describe(ex));
    }

    [Fact]
    public async Task ChatSend_ArrivesAsChatMessageAtAnotherMember()
    {
        // Bob and Carol are new usernames, so they do not clash with the accounts other tests
        // create on the shared server.
        var (bob, bobAuth) = await Connector.ConnectAsync(fixture.Target, PacketTypes.Register,
            new RegisterRequest("bob", "Bob", "motdepasse", "CODE"));
        var (carol, _) = await Connector.ConnectAsync(fixture.Target, PacketTypes.Register,
            new RegisterRequest("carol", "Carol", "motdepasse", "CODE"));
        await using (bob)
        await using (carol)
        {
            var received = new TaskCompletionSource<ChatMessageDto>();
            // Carol subscribes before Bob sends, so the broadcast frame cannot arrive unobserved.
            carol.FrameReceived += frame =>
            {
                if (frame.Type == PacketTypes.ChatMessage) received.TrySetResult(frame.Read<ChatMessageDto>());
            };

            await bob.SendAsync(PacketTypes.ChatSend, new ChatSendDto(null, "Bonjour"));

            var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // The message sent with no recipient must reach Carol with Bob's id as sender and a
            // null To.
            Assert.Equal(("Bonjour", bobAuth.Me.Id, (long?)null), (message.Text, message.From, message.To));
        }
    }

    [Fact]
    public async Task RefreshAddress_FindsServerOnItsNewPort()
    {
        // Port 1 plays an outdated address, and the refresh must find the server again and report
        // its real port.
        var refreshed = await Connector.RefreshAddressAsync(fixture.Target with { Port = 1 });

        Assert.Equal(Server.Port, refreshed.Port);
    }
}
