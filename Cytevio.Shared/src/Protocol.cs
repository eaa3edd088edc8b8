/*
 * Defines the JSON wire messages. Every frame is an Envelope: its short "t" tag names the message
 * kind, and its "d" element holds the payload. The receiver turns that payload into one of the
 * records below with Read<T>. The records cover registration, login, the login result or failure,
 * errors, the member list and chat sending.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cytevio.Shared;

/// <summary>
/// Enveloppe JSON envoyée sur le fil : { "t": type, "d": données }.
/// </summary>
public sealed class Envelope
{
    [JsonPropertyName("t")]
    public string Type { get; set; } = "";

    [JsonPropertyName("d")]
    public JsonElement Data { get; set; }

    /// <summary>Lit la donnée typée ; lève une exception si absente ou illisible.</summary>
    public T Read<T>()
    {
        // Undefined is caught because a default JsonElement has that kind, which is what Data
        // holds when the "d" key was absent. Null covers an explicit "d": null.
        if (Data.ValueKind == JsonValueKind.Undefined || Data.ValueKind == JsonValueKind.Null)
            throw new InvalidDataException($"Trame '{Type}' sans données.");
        // A null result from deserialization also becomes an exception, so callers get either a
        // value or an InvalidDataException, never null.
        return JsonSerializer.Deserialize<T>(Data, Json.Options)
               ?? throw new InvalidDataException($"Trame '{Type}' invalide.");
    }
}

// ---------- Authentification ----------

/// <summary>Création de compte avec code d'accès.</summary>
public sealed record RegisterRequest(string Username, string DisplayName,
    string Password, string JoinCode, int ProtocolVersion = 1);

/// <summary>
/// Connexion. Token null = première connexion (login+mot de passe) ;
/// sinon le token remplace le mot de passe (auto-login).
/// </summary>
public sealed record LoginRequest(string Username, string? Password, string? Token,
    int ProtocolVersion = 1);

/// <summary>Authentification réussie : état initial.</summary>
public sealed record AuthOk(
    string ServerName,
    string ServerId,
    int RetentionDays,
    UserDto Me,
    string? Token,
    List<UserDto> Users,
    List<ChatMessageDto> Messages,
    List<TaskDto> Tasks);

/// <summary>Échec d'authentification.</summary>
public sealed record AuthError(string Reason);

/// <summary>Erreur non fatale.</summary>
public sealed record ErrorDto(string Message);

public sealed record UserDto(long Id, string Username, string DisplayName, bool Online);

public sealed record UserListDto(List<UserDto> Users);

/// <summary>To = null → message général à tous les membres.</summary>
public sealed record ChatSendDto(long? To, string Text);
