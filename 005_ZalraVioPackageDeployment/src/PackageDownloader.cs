/*
 * Downloads a signed package archive with bounded retries, resuming from a .partial file between
 * attempts. Bytes are written to destination.partial and hashed as they stream. Only a file
 * matching the manifest's size and SHA-256 is moved onto the destination. PackageDownloadOptions
 * supplies the attempt count, the delay, loopback-HTTP permission and the host allow-list used by
 * ValidateUrl, while ShouldRetry decides which failures start another attempt.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
namespace ZalraVio.PackageDeployment;

public sealed record PackageDownloadOptions(
    int MaximumAttempts,
    TimeSpan RetryDelay,
    bool AllowLoopbackHttp,
    IReadOnlySet<string> AllowedHosts)
{
    /// <summary>
    /// Production settings: three attempts two seconds apart, and plain HTTP refused even on
    /// loopback.
    /// </summary>
    public static PackageDownloadOptions Production(IReadOnlySet<string> allowedHosts) =>
        new(3, TimeSpan.FromSeconds(2), false, allowedHosts);
}

public sealed partial class PackageDownloader(HttpClient httpClient, PackageDownloadOptions options)
{
    public async Task<string> DownloadAsync(
        AuthorizedPackageGrant grant,
        PackageManifestPayload manifest,
        string destinationPath,
        IProgress<DeploymentProgress> progress,
        CancellationToken cancellationToken)
    {
        var destination = Path.GetFullPath(destinationPath);
        var partialPath = destination + ".partial";
        // A leftover .partial from an earlier call is removed, so resuming happens only between
        // attempts of this call.
        TryDelete(partialPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        Exception? lastError = null;
        for (var attempt = 1; attempt <= options.MaximumAttempts; attempt++)
        {
            // An error that ShouldRetry rejects, or any error on the final attempt, fails the
            // catch filter and propagates as thrown.
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, grant.DownloadUrl);
                foreach (var header in grant.DownloadHeaders)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        throw new PackageDeploymentException("NET-003", "Authorization returned an invalid header.");
                }

                // The check runs on the request's parsed URI, after the grant's headers have been
                // added.
                ValidateUrl(request.RequestUri!);
                long existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
                if (existing > manifest.ArchiveSize)
                    throw new PackageDeploymentException("NET-002", "Existing partial file exceeds manifest size.");
                // The download resumes from the current length: with 400 bytes on disk, the
                // request asks for bytes 400 onward.
                if (existing > 0)
                    request.Headers.Range = new RangeHeaderValue(existing, null);

                using var response = await httpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    throw new PackageDeploymentException("PKG-004", "The partial archive was rejected.");
                if (existing > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    throw new PackageDeploymentException("PKG-004", "The server did not honor byte-range resume.");
                if (existing == 0 && !response.IsSuccessStatusCode)
                    throw new HttpRequestException($"The server rejected the download.", null, response.StatusCode);

                var remaining = response.Content.Headers.ContentLength;
                // Content-Length counts only the bytes still to come: for a 1000-byte archive with
                // 400 on disk it must be 600. A missing length skips this check, leaving the
                // running limit below.
                if (remaining is not null && existing + remaining != manifest.ArchiveSize)
                    throw new PackageDeploymentException("PKG-002", "Remaining byte count does not match the signed manifest size.");

                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The hash must cover the whole archive, so bytes already on disk are fed in
                // before the streamed ones.
                if (existing > 0)
                    hasher.AppendData(File.ReadAllBytes(partialPath));
                await using var output = new FileStream(partialPath, FileMode.Append,
                    FileAccess.Write, FileShare.None, 81920, useAsync: true);
                var chunk = new byte[81920];
                long transferred = existing;
                var lastReport = DateTimeOffset.UtcNow;
                while (true)
                {
                    int read = await input.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
                    if (read == 0) break;
                    transferred += read;
                    // Checked before writing, so the partial file never grows past the signed
                    // size.
                    if (transferred > manifest.ArchiveSize)
                        throw new PackageDeploymentException("NET-002", "Download exceeds the signed manifest size.");
                    await output.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    hasher.AppendData(chunk, 0, read);
                    var now = DateTimeOffset.UtcNow;
                    // Reports come at most once per 200 ms and are scaled to 0–90%, so 500 of 1000
                    // bytes reports 45.
                    if ((now - lastReport).TotalMilliseconds > 200)
                    {
                        progress.Report(new DeploymentProgress(DeploymentStage.Downloading,
                            "Downloading update...", Math.Clamp(transferred * 90.0 / manifest.ArchiveSize, 0, 90),
                            transferred, manifest.ArchiveSize));
                        lastReport = now;
                    }
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // ShouldRetry matches this exact code and message, so a short download is retried
                // and resumes. Changing the text here makes it a final failure.
                if (transferred != manifest.ArchiveSize)
                    throw new PackageDeploymentException("NET-002", "Download ended before the signed archive size.");
                var actual = Convert.ToHexString(hasher.GetHashAndReset());
                // Convert.ToHexString produces upper-case hex, so the manifest value is
                // upper-cased before the fixed-time comparison.
                if (!CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(actual),
                        System.Text.Encoding.ASCII.GetBytes(manifest.ArchiveSha256.ToUpperInvariant())))
                    throw new PackageDeploymentException("PKG-002", "Archive SHA-256 does not match the signed manifest.");
                File.Move(partialPath, destination, true);
                return destination;
            }
            catch (Exception exception) when (ShouldRetry(exception) && attempt < options.MaximumAttempts)
            {
                lastError = exception;
                // The delay honours the caller's token, so cancelling during the wait ends the
                // download.
                await Task.Delay(options.RetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        throw new PackageDeploymentException("NET-002", "Update download failed.", lastError);
    }

    private void ValidateUrl(Uri uri)
    {
        var secure = uri.Scheme == Uri.UriSchemeHttps ||
                     (options.AllowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
        // Only https passes, or loopback http when allowed, with no user info. The host is
        // compared in its IdnHost (ASCII) form, and an empty allow-list admits any host.
        if (!uri.IsAbsoluteUri || !secure || !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.IsFile || (options.AllowedHosts.Count > 0 && !options.AllowedHosts.Contains(uri.IdnHost)))
            throw new PackageDeploymentException("NET-003", "Download URL is not authorized.");
    }

    /// <summary>
    /// Passing failures are retried, and a download that ended short resumes from the .partial
    /// file; a size or hash mismatch, an unauthorized URL and the caller's cancellation never are.
    /// </summary>
    private static bool ShouldRetry(Exception exception) => exception switch
    {
        HttpRequestException or IOException => true,
        TaskCanceledException { InnerException: TimeoutException } => true,
        PackageDeploymentException { Code: "NET-002", Message: "Download ended before the signed archive size." } => true,
        _ => false
    };

    private static void TryDelete(string path)
    {
        // Only IOException is swallowed; if deletion fails, the leftover file is treated as a
        // partial download and resumed.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }
}
