/*
 * Defines the shared vocabulary of the licensing code: the statuses that validation can report;
 * the fixed values a license must carry, such as schema version, product ID, algorithm and machine
 * ID version; the document size limit; and the interface that machine ID components come from.
 */
namespace ZalraVio.Licensing;

public enum LicenseStatus
{
    Valid,
    MissingLicense,
    InvalidDocument,
    UnsupportedSchema,
    UnsupportedAlgorithm,
    UnknownSigningKey,
    InvalidSignature,
    InvalidMachineIdentity,
    MachineMismatch,
    ProductMismatch,
    ProductVersionTooOld,
    NotYetValid,
    Expired,
    Suspended,
    Revoked,
    MissingEntitlement,
    StorageError
}

public static class ZalraVioLicenseContract
{
    public const int SchemaVersion = 1;
    public const string ProductId = "zalravio-newgen-v10";
    public const string InitialProductVersion = "10.1.0";
    public const string SignatureAlgorithm = "ES256";
    public const string MachineIdVersion = "RJ2";
    public const string FullRuntimeEntitlement = "runtime.full";
    public const string FullPackageEntitlement = "package.full";
    public const int MaximumDocumentBytes = 65_536;
}

public interface IMachineFingerprintSource
{
    IReadOnlyDictionary<string, string> ReadComponents();
}
