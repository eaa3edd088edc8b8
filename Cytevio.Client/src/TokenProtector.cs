/*
 * Encrypts tokens with Windows DPAPI for the current user, using fixed extra entropy, and stores
 * the result as base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cytevio.Client;

/// <summary>Protection DPAPI des jetons locaux — jamais de jeton en clair sur disque.</summary>
public static class TokenProtector
{
    private static readonly byte[] Entropy = "Cytevio.Client.v1"u8.ToArray();

    public static string Protect(string token) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));

    public static string? Unprotect(string data)
    {
        // Null or empty input, invalid base64, and data that cannot be decrypted, such as data
        // protected by another user or with other entropy, all yield null rather than an
        // exception.
        if (string.IsNullOrEmpty(data)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(data), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
