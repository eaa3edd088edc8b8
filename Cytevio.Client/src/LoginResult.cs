using Cytevio.Shared;

namespace Cytevio.Client;

/// <summary>Résultat de la fenêtre de connexion : client authentifié prêt à l’emploi.</summary>
public sealed record LoginResult(
    CytevioClient Client,
    AuthOk Auth,
    ConnectionTarget Target,
    string Token,
    bool Remember);
