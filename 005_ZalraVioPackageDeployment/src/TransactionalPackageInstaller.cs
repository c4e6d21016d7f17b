/*
 * Copies staged files over an install directory one at a time and undoes the copies if a step
 * fails. Before a file is overwritten, its current copy goes to the backup directory. The new file
 * is copied to a uniquely named sibling and then moved onto the destination. The replaced list
 * records each finished step and is walked in reverse on failure, and the version record is
 * written only after every file is in place.
 */
namespace ZalraVio.PackageDeployment;

using System.Text.Json;

public sealed class TransactionalPackageInstaller
{
    public PackageInstallResult Install(
        string stagingRoot,
        string installRoot,
        string backupRoot,
        PackageManifestPayload manifest)
    {
        Directory.CreateDirectory(installRoot);
        Directory.CreateDirectory(backupRoot);
        RejectReparsePoints(stagingRoot);
        RejectReparsePoints(installRoot);
        RejectReparsePoints(backupRoot);

        // Each pair holds a destination already overwritten and its backup path, or null when the
        // file was new to installRoot.
        var replaced = new List<(string Destination, string? Backup)>();
        try
        {
            // Ordinal path order makes the copy sequence, and so the rollback sequence, the same
            // on every run.
            foreach (var file in manifest.Files.OrderBy(item => item.Path, StringComparer.Ordinal))
            {
                var source = SafePackagePath.Under(stagingRoot, file.Path);
                var destination = SafePackagePath.Under(installRoot, file.Path);
                var backup = File.Exists(destination)
                    ? SafePackagePath.Under(backupRoot, file.Path)
                    : null;
                if (backup is not null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    // With overwrite set to false, a file already at the same backup path makes
                    // this throw IOException, which starts rollback before this destination is
                    // touched.
                    File.Copy(destination, backup, overwrite: false);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                RejectReparsePoints(Path.GetDirectoryName(destination)!);
                var temporary = destination + ".installing-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.Copy(source, temporary, overwrite: false);
                    // The step is recorded only after the move succeeds; if the copy or move
                    // throws, the destination still holds its old content and the finally block
                    // removes the temporary file.
                    File.Move(temporary, destination, overwrite: true);
                    replaced.Add((destination, backup));
                }
                finally
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
            }

            var metadata = JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                productId = manifest.ProductId,
                version = manifest.Version,
                installedAtUtc = DateTimeOffset.UtcNow
            });
            var versionPath = Path.Combine(installRoot, "installed-version.json");
            WriteAtomic(versionPath, metadata);
            return new PackageInstallResult(
                manifest.Version,
                Path.GetFullPath(installRoot),
                replaced.Count,
                WasRepaired: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or
            PackageDeploymentException)
        {
            // Only IOException, UnauthorizedAccessException, InvalidDataException and
            // PackageDeploymentException reach this restore; other exception types propagate
            // without it.
            try
            {
                // Reverse order undoes the latest copy first; with files a, b and c where c
                // failed, b is restored and then a.
                foreach (var replacement in replaced.AsEnumerable().Reverse())
                {
                    if (replacement.Backup is not null)
                    {
                        File.Copy(replacement.Backup, replacement.Destination, overwrite: true);
                    }
                    else if (File.Exists(replacement.Destination))
                    {
                        File.Delete(replacement.Destination);
                    }
                }
            }
            catch (Exception rollbackError) when (rollbackError is IOException or UnauthorizedAccessException)
            {
                // PKG-006 keeps both the install error and the rollback error, since installRoot
                // may now hold a mix of old and new files.
                throw new PackageDeploymentException(
                    "PKG-006", "Installation failed and rollback was incomplete.",
                    new AggregateException(error, rollbackError));
            }
            throw new PackageDeploymentException(
                "PKG-005", "Installation failed and previous files were restored.", error);
        }
    }

    /// <summary>
    /// Writes to a temporary sibling, reopens it to flush to disk, then renames it over path; if
    /// any step throws, the finally block deletes the leftover temporary file.
    /// </summary>
    private static void WriteAtomic(string path, string content)
    {
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, content, new System.Text.UTF8Encoding(false));
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static void RejectReparsePoints(string path)
    {
        var current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new PackageDeploymentException("PKG-004", "Install path cannot use links or junctions.");
            }
            current = Path.GetDirectoryName(current);
        }
    }
}
