/*
 * Defines an exception for a refused sign-in or sign-up that carries only a message.
 */
namespace Cytevio.Shared;

/// <summary>
/// Anmeldung/Registrierung wurde vom Server abgelehnt.
/// </summary>
public sealed class AuthenticationFailedException : Exception
{
    public AuthenticationFailedException(string message) : base(message) { }
}
