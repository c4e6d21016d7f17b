/*
 * Checks a license envelope's ECDSA signature against a public key looked up by the envelope's key
 * id, and maps each failure to a LicenseStatus instead of throwing.
 */
using System.Security.Cryptography;

namespace ZalraVio.Licensing;

public sealed class LicenseSignatureVerifier(ILicensePublicKeyRing keyRing)
{
    public LicenseStatus Verify(LicenseEnvelope envelope)
    {
        if (!string.Equals(envelope.Algorithm, ZalraVioLicenseContract.SignatureAlgorithm, StringComparison.Ordinal))
        {
            return LicenseStatus.UnsupportedAlgorithm;
        }
        if (!keyRing.TryGetSubjectPublicKeyInfo(envelope.KeyId, out var subjectPublicKeyInfo))
        {
            return LicenseStatus.UnknownSigningKey;
        }
        // ES256 signatures use the fixed 64-byte r||s form, 32 bytes each for P-256, so any other
        // decoded length is rejected before the key is imported.
        if (!Base64Url.TryDecode(envelope.Signature, out var signature) || signature.Length != 64)
        {
            return LicenseStatus.InvalidSignature;
        }
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var bytesRead);
            // Rejects key material that has trailing bytes beyond the SubjectPublicKeyInfo
            // structure.
            if (bytesRead != subjectPublicKeyInfo.Length)
            {
                return LicenseStatus.InvalidSignature;
            }
            var data = LicenseCanonicalizer.GetSigningBytes(envelope.Payload);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? LicenseStatus.Valid
                : LicenseStatus.InvalidSignature;
        }
        catch (CryptographicException)
        {
            return LicenseStatus.InvalidSignature;
        }
    }
}
