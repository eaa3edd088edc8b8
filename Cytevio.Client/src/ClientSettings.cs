/*
 * Stores client settings as indented JSON with the Web defaults (camelCase, case-insensitive
 * names) in client.json under the roaming application data folder. These settings include the map
 * of remembered servers, each with its pinned fingerprint and optional encrypted token. Load
 * returns defaults when the file is missing, unreadable, malformed or holds JSON null. Save
 * creates the folder first and ignores write failures, so callers never get an exception for those
 * cases from either method.
 */
using System.IO;
using System.Text.Json;

namespace Cytevio.Client;

/// <summary>Un serveur mémorisé : nom, dernière adresse, empreinte (TOFU) et jeton protégé.</summary>
public sealed class KnownServer
{
    public string Name { get; set; }
    public string LastHost { get; set; }
    public int Port { get; set; }
    /// <summary>
    /// Defaults to empty, so an entry read without a fingerprint never holds null here.
    /// </summary>
    public string Fingerprint { get; set; } = "";
    /// <summary>Jeton DPAPI en base64. Absent si la connexion n’est pas mémorisée.</summary>
    public string? ProtectedToken { get; set; }
}

/// <summary>Paramètres persistés du client. Jamais de jetons en clair.</summary>
public sealed class ClientSettings
{
    /// <summary>Index exclusivement local <c>serverId -> serveur connu</c>.</summary>
    public Dictionary<string, KnownServer> KnownServers { get; set; } = new();
    public string? LastServerKey { get; set; }
    public string? LastUsername { get; set; }
    /// <summary>Hôte saisi manuellement (mode LAN fermé), rejoué en reconnexion auto.</summary>
    public string? ManualHost { get; set; }
    /// <summary>Bips locaux de statut (connexion coupée/rétablie, transfert terminé).</summary>
    public bool SoundEnabled { get; set; } = true;

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cytevio");
    private static readonly string FilePath = Path.Combine(Dir, "client.json");
    private static readonly JsonSerializerOptions FileOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static ClientSettings Load()
    {
        try
        {
            // A file containing the JSON literal null deserializes to null, which the ?? operator
            // replaces with defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath), FileOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Une erreur de lecture de préférence ne doit pas empêcher la connexion.
        }
        return new();
    }

    public void Save()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so it can run on every
            // save.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, FileOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Une erreur d’écriture de préférence ne doit pas empêcher la connexion.
        }
    }
}
