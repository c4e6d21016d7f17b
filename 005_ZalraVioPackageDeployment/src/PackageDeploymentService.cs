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
    /// applies it in one transaction; every failure becomes a Failed result rather than an
    /// exception.
    /// </summary>
    public async Task<PackageDeploymentResult> DownloadAndInstallAsync(
        PackageAuthorizationRequest request,
        IProgress<DeploymentProgress> progress,
        CancellationToken cancellationToken,
        string? expectedVersion = null)
    {
        progress.Report(new DeploymentProgress(DeploymentStage.CheckingForUpdates, "Checking authorization..."));
        var grant = await authorizationClient.AuthorizeAsync(request, cancellationToken).ConfigureAwait(false);
        var payload = manifestVerifier.VerifyAndParse(grant.Manifest);
        // An expected version guards against the server granting a different release than the one
        // the caller reviewed.
        if (expectedVersion is not null &&
            !string.Equals(payload.Version, expectedVersion, StringComparison.Ordinal))
            throw new PackageDeploymentException("PKG-002", "Signed manifest version does not match the reviewed version.");
        // A payload counts as a full-package sidecar if it declares the full type or carries the
        // setup executable anywhere in its file list.
        var fullPackageSidecar = payload.PackageType == FullPackageIdentity.PackageType ||
                                 payload.Files.Any(file =>
                                     string.Equals(SafePackagePath.Normalize(file.Path),
                                         "ZalraVioFullSetup.exe", StringComparison.OrdinalIgnoreCase));
        // A license renewal always goes through the normal download path, even for full packages.
        var useFullPackageFlow = request.LocalLicenseBearerToken is null &&
                                 (payload.PackageType == FullPackageIdentity.PackageType || fullPackageSidecar);
        // The setup executable may only appear once, and only inside a manifest declaring the full
        // package type.
        if (fullPackageSidecar && (payload.PackageType != FullPackageIdentity.PackageType ||
                                   payload.Files.Count(file =>
                                       string.Equals(SafePackagePath.Normalize(file.Path),
                                           "ZalraVioFullSetup.exe", StringComparison.OrdinalIgnoreCase)) !=
                                   1))
            throw new PackageDeploymentException("PKG-007",
                "Full Package Installer must be accompanied only by the declared Full Package.");
        // Each call gets a fresh session folder, deleted in the finally block whatever the
        // outcome.
        var session = SafeSessionRoot(workingRoot);
        var downloadPath = Path.Combine(session, "package.zip");
        string extracted;
        CachedFullPackage? verifiedCache = null;
        DeploymentStage? failStage = null;
        try
        {
            if (useFullPackageFlow)
            {
                CachedFullPackage? cached;
                DeploymentProgress availabilityProgress;
                if (request.FullPackageConsent is { } consent)
                {
                    // Consent forces a cache refresh; without consent the cache is only reused
                    // when both version and archive hash match the signed manifest.
                    cached = fullPackageCache.Refresh(consent);
                    availabilityProgress = new DeploymentProgress(
                        DeploymentStage.CheckingForUpdates,
                        "Refreshing the isolated Full Package release...");
                }
                else
                {
                    cached = fullPackageCache.TryGetMatching(payload.Version, payload.ArchiveSha256);
                    availabilityProgress = new DeploymentProgress(
                        DeploymentStage.CheckingForUpdates,
                        cached is null
                            ? "Checking Full Package availability..."
                            : "Checking the isolated Full Package cache...");
                }

                progress.Report(availabilityProgress);
                if (cached is not null)
                {
                    verifiedCache = cached;
                    var reused = cached.Value;
                    extracted = reused.ExtractedPayloadRoot;
                    progress.Report(new DeploymentProgress(
                        DeploymentStage.Verifying,
                        $"The server Full Package is unchanged. Local Full Package v{payload.Version} is ready."));
                }
                else
                {
                    downloadPath = await downloader
                        .DownloadAsync(grant, payload, downloadPath, progress, cancellationToken).ConfigureAwait(false);
                    extracted = extractor.Extract(downloadPath, Path.Combine(session, "extract"));
                }
            }
            else
            {
                downloadPath = await downloader
                    .DownloadAsync(grant, payload, downloadPath, progress, cancellationToken).ConfigureAwait(false);
                // failStage is only set once a stage starts, so a failure during authorization or
                // download reports no stage.
                failStage = DeploymentStage.Verifying;
                progress.Report(new DeploymentProgress(DeploymentStage.Verifying, "Opening package archive..."));
                extracted = extractor.Extract(downloadPath, Path.Combine(session, "extract"));
            }

            progress.Report(new DeploymentProgress(DeploymentStage.ApplyingFiles, "Applying files..."));
            failStage = DeploymentStage.ApplyingFiles;
            var sentinels = new List<DeviceLicenseSentinel>();
            if (request.LocalLicenseBearerToken is { } licenseBearerToken)
            {
                progress.Report(new DeploymentProgress(DeploymentStage.ApplyingFiles,
                    "Renewing the local device license in the same transaction..."));
                sentinels.Add(new DeviceLicenseSentinel(new Uri(request.LicenseBaseUrl ?? request.BaseUrl),
                    licenseBearerToken, payload.Version));
            }

            // The license sentinel is passed into the same install so the renewal commits or rolls
            // back with the files.
            var previousVersion = installer.Install(extracted, installRoot, sentinels);
            return new PackageDeploymentResult(
                PackageDeploymentStatus.NeedsRestart,
                request.LocalLicenseBearerToken is null
                    ? "Update installed. Restart Package-managed applications to complete activation."
                    : "Update and local device license renewal installed. Restart Package-managed applications to complete activation.",
                previousVersion,
                payload.Version);
        }
        catch (PackageDeploymentException exception)
        {
            // A cached package that fed a failed install is evicted so the next attempt downloads
            // it again.
            if (verifiedCache is not null)
                fullPackageCache.RemoveInvalid(verifiedCache.Value.Version);
            return new PackageDeploymentResult(PackageDeploymentStatus.Failed, exception.Message,
                failedStage: failStage);
        }
        catch (Exception exception)
        {
            if (verifiedCache is not null)
                fullPackageCache.RemoveInvalid(verifiedCache.Value.Version);
            return new PackageDeploymentResult(PackageDeploymentStatus.Failed,
                "Update could not be completed safely.", exception.GetType().Name, failStage);
        }
        finally
        {
            if (Directory.Exists(session))
                Directory.Delete(session, true);
        }
    }

    private static string SafeSessionRoot(string root)
    {
        var full = Path.GetFullPath(root);
        Directory.CreateDirectory(full);
        return Path.Combine(full, "session-" + Guid.NewGuid().ToString("N"));
    }
}
