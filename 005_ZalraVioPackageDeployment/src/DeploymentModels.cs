/*
 * Shared data shapes and constants for deploying a signed package: the licence grant and request,
 * progress reports, the signed manifest envelope with its payload and per-file entries, and the
 * result types. The payload's Files list drives both SafePackageExtractor and
 * TransactionalPackageInstaller. SafePackageExtractor checks each archive entry's size and SHA-256
 * against that list, and TransactionalPackageInstaller copies the same paths into place.
 * PackageDeploymentException carries a short code so callers can tell failures apart without
 * parsing messages.
 */
namespace ZalraVio.PackageDeployment;

public enum DeploymentStage
{
    Authorizing,
    Downloading,
    Verifying,
    Extracting,
    Installing,
    RollingBack,
    Completed
}

/// <summary>
/// FullInstallerFileName matches the literal installer name that VerifiedFullPackageCache stores
/// and checks, so changing one means changing the other.
/// </summary>
public static class PackageContract
{
    public const int SchemaVersion = 1;
    public const string Algorithm = "ES256";
    public const string FullPackageType = "full";
    public const string FullInstallerFileName = "ZalraVioFullSetup.exe";
    /// <summary>
    /// These are 2^32 and 2^33 bytes, that is 4 GiB for the archive and 8 GiB expanded.
    /// </summary>
    public const long MaximumArchiveBytes = 4_294_967_296;
    public const long MaximumExpandedBytes = 8_589_934_592;
    public const int MaximumFiles = 10_000;
}

public sealed class PackageDeploymentException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// Codes raised in these files are PKG-001 for size or hash mismatches, PKG-004 for a bad
    /// archive or path layout, PKG-005 and PKG-006 for an install failure with full or partial
    /// restore, and PKG-010 for a rejected rollback cache.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// A temporary grant from the licence server; DownloadHeaders is empty when the server sends none.
/// </summary>
public sealed record AuthorizedPackageGrant(Uri DownloadUrl, DateTimeOffset ExpiresAt, string ManifestJson)
{
    public IReadOnlyDictionary<string, string> DownloadHeaders { get; init; } = new Dictionary<string, string>();
}

public sealed record PackageAuthorizationRequest(string ProductId, string CurrentVersion, string MachineId, string LicenseId);

public sealed record DeploymentProgress(
    DeploymentStage Stage,
    string Message,
    double? Percent = null,
    long? BytesReceived = null,
    long? TotalBytes = null);

/// <summary>
/// A signed manifest document; only the payload goes into the signed bytes.
/// </summary>
public sealed class PackageManifestEnvelope
{
    public required int SchemaVersion { get; init; }
    public required string Algorithm { get; init; }
    public required string KeyId { get; init; }
    public required PackageManifestPayload Payload { get; init; }
    public required string Signature { get; init; }
}

public sealed class PackageManifestPayload
{
    public required string ProductId { get; init; }
    public required string Version { get; init; }
    public required string PackageType { get; init; }
    public required long ArchiveSize { get; init; }
    public required string ArchiveSha256 { get; init; }
    public required IReadOnlyList<PackageManifestFile> Files { get; init; }
}

public sealed class PackageManifestFile
{
    public required string Path { get; init; }
    public required long Size { get; init; }
    public required string Sha256 { get; init; }
}

public enum PackageDeploymentStatus
{
    Succeeded,
    NeedsRestart,
    Failed
}

public sealed class PackageDeploymentResult(
    PackageDeploymentStatus status,
    string message,
    string? errorType = null,
    DeploymentStage? failedStage = null,
    string? installedVersion = null)
{
    public PackageDeploymentStatus Status { get; } = status;
    public string Message { get; } = message;
    public string? ErrorType { get; } = errorType;
    public DeploymentStage? FailedStage { get; } = failedStage;
    public string? InstalledVersion { get; } = installedVersion;
}

/// <summary>
/// What TransactionalPackageInstaller put in place.
/// </summary>
public sealed record PackageInstallResult(string Version, string InstallRoot, int FilesReplaced, bool WasRepaired);
