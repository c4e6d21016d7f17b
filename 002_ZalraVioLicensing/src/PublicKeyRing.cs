/*
 * Supplies SubjectPublicKeyInfo bytes by key id for signature verification. The in-memory ring
 * decodes Base64 keys once at construction, where malformed Base64 throws FormatException, and
 * matches ids ordinally.
 */
using System.Security.Cryptography;

namespace ZalraVio.Licensing;

public interface ILicensePublicKeyRing
{
    bool TryGetSubjectPublicKeyInfo(string keyId, out byte[] subjectPublicKeyInfo);
}

public sealed class InMemoryLicensePublicKeyRing : ILicensePublicKeyRing
{
    private readonly IReadOnlyDictionary<string, byte[]> _keys;

    public InMemoryLicensePublicKeyRing(IReadOnlyDictionary<string, string> base64SpkiKeys)
    {
        ArgumentNullException.ThrowIfNull(base64SpkiKeys);
        _keys = base64SpkiKeys.ToDictionary(pair => pair.Key, pair => Convert.FromBase64String(pair.Value), StringComparer.Ordinal);
    }

    public bool TryGetSubjectPublicKeyInfo(string keyId, out byte[] subjectPublicKeyInfo)
    {
        if (_keys.TryGetValue(keyId, out var key))
        {
            // Returns a copy so that a caller cannot alter the stored key bytes.
            subjectPublicKeyInfo = key.ToArray();
            return true;
        }
        subjectPublicKeyInfo = Array.Empty<byte>();
        return false;
    }
}
