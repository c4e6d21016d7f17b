/*
 * Coordinates one package update from authorization through installation, reporting progress at
 * each stage. Packages carrying ZalraVioFullSetup.exe take a separate branch. That branch may
 * reuse a cached installer of the same signed version and hands the run to the installer runner.
 * Other packages are downloaded, extracted and applied by the transactional installer. All
 * temporary files live in a per-call session folder that the finally block deletes.
 */
namespace ZalraVio.PackageDeployment;

public sealed class PackageDeploymentService(
    IPackageAuthorizationClient authorizationClient,
    PackageManifestVerifier manifestVerifier,
    PackageDownloader downloader,
    SafePackageExtractor extractor,
    TransactionalPackageInstaller installer,
    IFullPackageInstallerRunner fullPackageInstallerRunner,
    VerifiedFullPackageCache fullPackageCache,
    string workingRoot,
    string installRoot)
{
    /// <summary>
    /// Authorizes, verifies the signed manifest, obtains the payload (from cache or download), and
    /// applies it in one transaction; a refused authorization or manifest throws, and every later
    /// failure becomes a Failed result rather than an exception.
    /// </summary>
    public async Task<PackageDeploymentResult> DownloadAndInstallAsync(
        PackageAuthorizationRequest request,
        IProgress<DeploymentProgress> progress,
        CancellationToken cancellationToken,
        string? expectedVersion = null)
    {
        progress.Report(new DeploymentProgress(DeploymentStage.Authorizing, "Checking authorization..."));
        var grant = await authorizationClient.AuthorizeAsync(request, cancellationToken).ConfigureAwait(false);
        var payload = manifestVerifier.Verify(grant.ManifestJson, request.ProductId);
        // This runs before any download and outside the try, so a signed version that differs from
        // the reviewed one throws PKG-002 instead of returning a Failed result.
        if (expectedVersion is not null &&
            !string.Equals(payload.Version, expectedVersion, StringComparison.Ordinal))
            throw new PackageDeploymentException("PKG-002", "Signed manifest version does not match the reviewed version.");
        // The installer branch starts when the type says full package or any file normalizes to
        // the installer name. The next check then requires both, with exactly one installer entry.
        // Example: a non-full package listing ZalraVioFullSetup.exe throws PKG-007, and so does a
        // full package listing it twice.
        var fullPackageSidecar = payload.PackageType == PackageContract.FullPackageType ||
                                 payload.Files.Any(file =>
                                     string.Equals(SafePackagePath.Normalize(file.Path),
                                         "ZalraVioFullSetup.exe", StringComparison.OrdinalIgnoreCase));
        if (fullPackageSidecar && (payload.PackageType != PackageContract.FullPackageType ||
                                   payload.Files.Count(file =>
                                       string.Equals(SafePackagePath.Normalize(file.Path),
                                           "ZalraVioFullSetup.exe", StringComparison.OrdinalIgnoreCase)) !=
                                   1))
            throw new PackageDeploymentException("PKG-007",
                "Full Package Installer must be accompanied only by the declared Full Package.");
        // Each call gets its own session-<guid> folder under workingRoot, so separate runs never
        // share package.zip, extract or backup paths.
        var session = SafeSessionRoot(workingRoot);
        var downloadPath = Path.Combine(session, "package.zip");
        var extracted = Path.Combine(session, "extract");
        CachedFullPackage? verifiedCache = null;
        // This stays null until the download finishes, so a download failure is reported without a
        // stage. It then moves to Verifying and Installing as each step begins.
        DeploymentStage? failStage = null;
        try
        {
            if (fullPackageSidecar)
            {
                // The last-good installer is reused only when it holds the signed version;
                // otherwise the full package is downloaded and extracted.
                var cached = fullPackageCache.TryLoad();
                progress.Report(new DeploymentProgress(
                    DeploymentStage.Authorizing,
                    cached is null
                        ? "Checking Full Package availability..."
                        : "Checking the isolated Full Package cache..."));
                string installerPath;
                if (cached is not null && string.Equals(cached.Version, payload.Version, StringComparison.Ordinal))
                {
                    verifiedCache = cached;
                    installerPath = cached.InstallerPath;
                    progress.Report(new DeploymentProgress(
                        DeploymentStage.Verifying,
                        $"The server Full Package is unchanged. Local Full Package v{payload.Version} is ready."));
                }
                else
                {
                    // The downloader returns the final archive path, which replaces the planned
                    // one.
                    downloadPath = await downloader
                        .DownloadAsync(grant, payload, downloadPath, progress, cancellationToken).ConfigureAwait(false);
                    failStage = DeploymentStage.Verifying;
                    extractor.Extract(downloadPath, extracted, payload);
                    installerPath = SafePackagePath.Under(extracted, PackageContract.FullInstallerFileName);
                }

                progress.Report(new DeploymentProgress(DeploymentStage.Installing, "Running the Full Package Installer..."));
                failStage = DeploymentStage.Installing;
                // The runner's result chooses NeedsRestart or Succeeded below. Promotion must
                // happen before the finally block deletes the session folder holding the extracted
                // installer.
                var needsRestart = await fullPackageInstallerRunner
                    .InstallAsync(installerPath, Path.Combine(session, "full-setup.log"), cancellationToken)
                    .ConfigureAwait(false);
                // Only a freshly downloaded installer that succeeded becomes the last-good copy.
                if (verifiedCache is null)
                    fullPackageCache.Promote(installerPath, grant.ManifestJson);
                return new PackageDeploymentResult(
                    needsRestart ? PackageDeploymentStatus.NeedsRestart : PackageDeploymentStatus.Succeeded,
                    needsRestart
                        ? "Full Package installed. Restart the computer to complete the installation."
                        : "Full Package installed.",
                    installedVersion: payload.Version);
            }
            else
            {
                downloadPath = await downloader
                    .DownloadAsync(grant, payload, downloadPath, progress, cancellationToken).ConfigureAwait(false);
                failStage = DeploymentStage.Verifying;
                progress.Report(new DeploymentProgress(DeploymentStage.Verifying, "Opening package archive..."));
                extractor.Extract(downloadPath, extracted, payload);
            }

            progress.Report(new DeploymentProgress(DeploymentStage.Installing, "Applying files..."));
            failStage = DeploymentStage.Installing;
            // Backups go under the session folder, which the finally block removes once the call
            // ends, whether the install succeeded or not.
            installer.Install(extracted, installRoot, Path.Combine(session, "backup"), payload);
            // The ordinary package path reports NeedsRestart, never Succeeded.
            return new PackageDeploymentResult(
                PackageDeploymentStatus.NeedsRestart,
                "Update installed. Restart Package-managed applications to complete activation.",
                installedVersion: payload.Version);
        }
        catch (PackageDeploymentException exception)
        {
            // A cached installer used in a failed run is dropped, so the next attempt downloads a
            // fresh copy instead of reusing it.
            if (verifiedCache is not null)
                fullPackageCache.RemoveInvalid(verifiedCache.Version);
            return new PackageDeploymentResult(PackageDeploymentStatus.Failed, exception.Message,
                failedStage: failStage);
        }
        catch (Exception exception)
        {
            if (verifiedCache is not null)
                fullPackageCache.RemoveInvalid(verifiedCache.Version);
            // Other exceptions, including a cancellation raised inside the try, become a Failed
            // result. It carries a generic message and the exception's type name instead of its
            // message.
            return new PackageDeploymentResult(PackageDeploymentStatus.Failed,
                "Update could not be completed safely.", exception.GetType().Name, failStage);
        }
        finally
        {
            if (Directory.Exists(session))
                Directory.Delete(session, true);
        }
    }

    /// <summary>
    /// This creates the working root if needed but not the session folder itself, which is created
    /// when the downloader makes the destination's parent directory.
    /// </summary>
    private static string SafeSessionRoot(string root)
    {
        var full = Path.GetFullPath(root);
        Directory.CreateDirectory(full);
        return Path.Combine(full, "session-" + Guid.NewGuid().ToString("N"));
    }
}
