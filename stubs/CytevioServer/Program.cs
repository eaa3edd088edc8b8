/*
 * STAND-IN for the Cytevio server (a separate program, not part of this project): starts the
 * in-memory stand-in server, or with "info" prints its identity and exits.
 * dotnet run --project stubs/CytevioServer -- [info] [--name NAME] [--port 45455]
 *     [--join-code CODE] [--data DIR] [--retention-days N]
 */
using Cytevio.Shared;
using CytevioServer;

string Arg(string name, string fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

var options = new ServerOptions(Arg("--name", "Cytevio"), int.Parse(Arg("--port", "45455")),
    Arg("--join-code", "cytevio"), Arg("--data", "cytevio-data"), int.Parse(Arg("--retention-days", "30")));
await using var server = new StubServer(options);

if (args.Contains("info"))
{
    Console.WriteLine($"Nom : {server.Name}\nIdentifiant : {server.ServerId}\nPort : {server.Port}");
    Console.WriteLine($"Empreinte : {server.Fingerprint}\nEmpreinte courte : {CertFingerprint.Short(server.Fingerprint)}");
    return;
}

server.Start();
Console.WriteLine($"Serveur « {server.Name} » sur le port {server.Port}, code d'inscription « {options.JoinCode} », " +
                  $"empreinte {CertFingerprint.Short(server.Fingerprint)}. Ctrl+C pour arrêter.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
