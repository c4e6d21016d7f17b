using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalraVio.PackageDeployment;

/// <summary>
/// Requests a grant before a package may be downloaded.
/// </summary>
public interface IPackageAuthorizationClient
{
    Task<AuthorizedPackageGrant> AuthorizeAsync(
        PackageAuthorizationRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Runs a full installer, writing its log to logPath; the result reports whether a restart is
/// needed, and a failure throws.
/// </summary>
public interface IFullPackageInstallerRunner
{
    Task<bool> InstallAsync(string installerPath, string logPath, CancellationToken cancellationToken);
}
