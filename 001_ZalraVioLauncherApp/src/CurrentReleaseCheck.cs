/*
 * Checks whether a release is available for this install by asking the authorization client for a
 * grant, refusing grants that have expired, verifying the grant's manifest for the configured
 * product, and comparing the manifest version with the installed state. Installed state comes from
 * the injected reader, or from the marker file under the install root when there is none.
 * DecideInstalled makes the same comparison without any network call.
 */
using ZalraVio.PackageDeployment;

namespace ZalraVio.Launcher.App;

/// <summary>Network release lookup kept separate from deterministic local installed-state parsing.</summary>
internal sealed class CurrentReleaseCheck
{
    private readonly IPackageAuthorizationClient authorization; private readonly PackageManifestVerifier verifier; private readonly string productId; private readonly string protocolVersion; private readonly string installRoot; private readonly Func<InstalledProduct>? installedReader;
    public CurrentReleaseCheck(IPackageAuthorizationClient authorization, PackageManifestVerifier verifier, string productId, string protocolVersion, string installRoot, Func<InstalledProduct>? installedReader = null) { this.authorization = authorization; this.verifier = verifier; this.productId = productId; this.protocolVersion = protocolVersion; this.installRoot = installRoot; this.installedReader = installedReader; }
    /// <summary>
    /// The marker file is read when no reader was supplied or when the reader returns null.
    /// </summary>
    private InstalledProduct ReadInstalled() => installedReader?.Invoke() ?? ReleaseAvailability.ReadInstalled(installRoot, ReleaseAvailability.MarkerPath, productId);
    /// <summary>Requests a current release for this installation and classifies manifest/installed versions.</summary>
    public async Task<ReleaseDecision> CheckAsync(string machineId, string licenseId, CancellationToken cancellationToken)
    {
        var grant = await authorization.AuthorizeAsync(new PackageAuthorizationRequest(productId, protocolVersion, machineId, licenseId), cancellationToken);
        // The check uses >=, so a grant whose expiry equals the current UTC time is already
        // rejected.
        if (DateTimeOffset.UtcNow >= grant.ExpiresAt) throw new PackageDeploymentException("NET-003", "Temporary release grant has expired.");
        var payload = verifier.Verify(grant.ManifestJson, productId);
        return ReleaseAvailability.Decide(ReadInstalled(), payload.Version);
    }
    /// <summary>Classifies an already verified availability result against local installed state without network access.</summary>
    public ReleaseDecision DecideInstalled(string availableVersion) => ReleaseAvailability.Decide(ReadInstalled(), availableVersion);
}

/// <summary>
/// GetMachineId returns the constructor value unchanged on every call.
/// </summary>
internal sealed class IsolatedMachineIdProvider(string machineId) : ILauncherMachineIdProvider { public string GetMachineId() => machineId; }
