/*
 * Raised when the server's certificate does not have the fingerprint the connection was pinned to;
 * it carries the fingerprint the server really showed, so the user can be asked to accept it.
 */
namespace Cytevio.Shared;

public sealed class FingerprintMismatchException(string expected, string actual)
    : Exception($"Empreinte du serveur inattendue : {actual} au lieu de {expected}.")
{
    /// <summary>Empreinte réellement présentée par le serveur.</summary>
    public string Actual { get; } = actual;
}
