/*
 * Carries a payload together with its schema version, algorithm name, key identifier and signature
 * text.
 */
namespace ZalraVio.Licensing;

public sealed class LicenseEnvelope
{
    public required int SchemaVersion { get; init; }
    public required string Algorithm { get; init; }
    public required string KeyId { get; init; }
    public required LicensePayload Payload { get; init; }
    public required string Signature { get; init; }
}
