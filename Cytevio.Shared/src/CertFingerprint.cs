/*
 * Computes a certificate's fingerprint, SHA-256 of its DER bytes in upper-case hex, and its short
 * form for dialogs: the first 16 hex digits in groups of four.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cytevio.Shared;

public static class CertFingerprint
{
    public static string Of(X509Certificate certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>Forme courte affichée : « 1A2B 3C4D 5E6F 7A8B ».</summary>
    public static string Short(string fingerprint) =>
        string.Join(" ", fingerprint.ToUpperInvariant().Take(16).Chunk(4).Select(c => new string(c)));
}
