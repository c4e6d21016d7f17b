/*
 * Runs a license string through an ordered chain of checks and reports the first failure as a
 * LicenseValidationResult carrying a status, an error code and a message. Parsing and signature
 * verification come first, so the machine, product, version, date, status and entitlement checks
 * only read a payload whose signature has verified. Error codes come from LicenseErrorCodes, not
 * from the enum's numeric values.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraVio.Licensing;

public sealed record LicenseValidationResult(LicenseStatus Status, string Code, string Message, string? LicenseId = null)
{
    public bool IsValid => Status is LicenseStatus.Valid;

    /// <summary>
    /// Derives Code from the status, so callers supply only the status and message; for example
    /// MachineMismatch yields "LIC-002".
    /// </summary>
    public static LicenseValidationResult Create(LicenseStatus status, string message, string? licenseId = null) =>
        new(status, LicenseErrorCodes.For(status), message, licenseId);
}

public static class LicenseErrorCodes
{
    /// <summary>
    /// Any status without an arm here, such as StorageError, maps to "LIC-999".
    /// </summary>
    public static string For(LicenseStatus status) => status switch
    {
        LicenseStatus.Valid => "LIC-000",
        LicenseStatus.MissingLicense => "LIC-001",
        LicenseStatus.MachineMismatch => "LIC-002",
        LicenseStatus.InvalidSignature => "LIC-003",
        LicenseStatus.InvalidDocument => "LIC-004",
        LicenseStatus.UnsupportedSchema => "LIC-005",
        LicenseStatus.UnsupportedAlgorithm => "LIC-006",
        LicenseStatus.UnknownSigningKey => "LIC-007",
        LicenseStatus.ProductMismatch => "LIC-008",
        LicenseStatus.NotYetValid => "LIC-009",
        LicenseStatus.Expired => "LIC-010",
        LicenseStatus.Suspended => "LIC-011",
        LicenseStatus.Revoked => "LIC-012",
        LicenseStatus.MissingEntitlement => "LIC-013",
        LicenseStatus.InvalidMachineIdentity => "LIC-014",
        LicenseStatus.ProductVersionTooOld => "LIC-015",
        _ => "LIC-999"
    };
}

public sealed partial class LicenseValidator(
    LicenseDocumentParser parser,
    LicenseSignatureVerifier signatureVerifier,
    MachineIdService machineIdService)
{
    /// <summary>
    /// Returns on the first failing check, so the order decides which status a caller sees when
    /// several apply; for example, an expired license for another machine reports MachineMismatch.
    /// </summary>
    public LicenseValidationResult Validate(string? licenseJson, LicenseValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(licenseJson))
        {
            return Result(LicenseStatus.MissingLicense, "License file was not found.", null);
        }
        if (!parser.TryParse(licenseJson, out var envelope, out var parseError) || envelope is null)
        {
            return Result(LicenseStatus.InvalidDocument, parseError);
        }
        if (envelope.SchemaVersion != ZalraVioLicenseContract.SchemaVersion)
        {
            return Result(LicenseStatus.UnsupportedSchema, "Unsupported license schema.");
        }
        var signatureStatus = signatureVerifier.Verify(envelope);
        if (signatureStatus is not LicenseStatus.Valid)
        {
            return Result(signatureStatus, "License signature could not be verified.");
        }
        // From here on, results carry the payload's LicenseId; earlier results pass no payload and
        // leave it null.
        var payload = envelope.Payload;
        // Both IDs must match the RJ2 pattern and the payload's MachineIdVersion must equal the
        // contract value before the IDs are compared.
        if (!machineIdService.IsValidFormat(context.CurrentMachineId) ||
            !machineIdService.IsValidFormat(payload.MachineId) ||
            !string.Equals(payload.MachineIdVersion, ZalraVioLicenseContract.MachineIdVersion, StringComparison.Ordinal))
        {
            return Result(LicenseStatus.InvalidMachineIdentity, "Machine identity format or version is invalid.", payload);
        }
        if (!FixedTimeEquals(payload.MachineId, context.CurrentMachineId))
        {
            return Result(LicenseStatus.MachineMismatch, "License belongs to a different machine.", payload);
        }
        if (!string.Equals(payload.ProductId, context.ExpectedProductId, StringComparison.Ordinal))
        {
            return Result(LicenseStatus.ProductMismatch, "License belongs to a different product.", payload);
        }
        // Versions are compared on their numeric core only: "10.1.0-beta" and "10.1.0" compare
        // equal, so a prerelease build satisfies a minimum of 10.1.0.
        if (!TryParseVersion(context.CurrentProductVersion, out var current) ||
            !TryParseVersion(payload.MinimumProductVersion, out var minimum))
        {
            return Result(LicenseStatus.InvalidDocument, "Product version is invalid.", payload);
        }
        if (current < minimum)
        {
            return Result(LicenseStatus.ProductVersionTooOld, "Installed product version is too old.", payload);
        }
        // NotBefore is inclusive and ExpiresAt is exclusive: at exactly ExpiresAt the license is
        // already Expired, and a null ExpiresAt never expires.
        if (context.UtcNow < payload.NotBefore)
        {
            return Result(LicenseStatus.NotYetValid, "License is not valid yet.", payload);
        }
        if (payload.ExpiresAt is { } expiresAt && context.UtcNow >= expiresAt)
        {
            return Result(LicenseStatus.Expired, "License has expired.", payload);
        }
        // Status is matched case-insensitively, so "active" passes; any unrecognised value is
        // treated as InvalidDocument.
        var statusResult = payload.Status.ToUpperInvariant() switch
        {
            "ACTIVE" => LicenseStatus.Valid,
            "SUSPENDED" => LicenseStatus.Suspended,
            "REVOKED" => LicenseStatus.Revoked,
            _ => LicenseStatus.InvalidDocument
        };
        if (statusResult is not LicenseStatus.Valid)
        {
            return Result(statusResult, "License status does not permit use.", payload);
        }
        if (!payload.Entitlements.Contains(context.RequiredEntitlement, StringComparer.Ordinal))
        {
            return Result(LicenseStatus.MissingEntitlement, "Required entitlement is missing.", payload);
        }
        return Result(LicenseStatus.Valid, "License is valid.", payload);
    }

    private static LicenseValidationResult Result(LicenseStatus status, string message, LicensePayload? payload = null) =>
        LicenseValidationResult.Create(status, message, payload?.LicenseId);

    /// <summary>
    /// Compares UTF-8 bytes in constant time when the lengths are equal; different lengths return
    /// false at once.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        return leftBytes.Length == rightBytes.Length &&
               System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    private static bool TryParseVersion(string value, out Version version)
    {
        version = new Version();
        var match = SemanticVersion().Match(value);
        return match.Success && Version.TryParse(match.Groups["core"].Value, out version!);
    }

    [GeneratedRegex(@"^(?<core>(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*))(?:[-+][0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex SemanticVersion();
}
