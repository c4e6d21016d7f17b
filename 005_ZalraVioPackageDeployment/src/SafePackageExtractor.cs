/*
 * Extracts a package zip into an empty staging directory, holding every entry to the manifest.
 * Each file must be listed, appear once, and match its listed size and SHA-256, and every listed
 * file must be present. Paths on both sides pass through SafePackagePath.Normalize and are
 * compared case-insensitively. A mismatch throws PackageDeploymentException and leaves any files
 * already written in staging.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZalraVio.PackageDeployment;

public sealed class SafePackageExtractor
{
    public void Extract(
        string archivePath,
        string stagingRoot,
        PackageManifestPayload manifest)
    {
        // A non-empty staging directory is refused so FileMode.CreateNew below cannot collide with
        // old files, and every file there came from this archive.
        if (Directory.Exists(stagingRoot) && Directory.EnumerateFileSystemEntries(stagingRoot).Any())
        {
            throw new PackageDeploymentException("PKG-004", "Staging directory must be empty.");
        }
        Directory.CreateDirectory(stagingRoot);
        RejectReparsePoints(stagingRoot);

        // Two manifest entries that normalize to the same path make ToDictionary throw
        // ArgumentException here.
        var expected = manifest.Files.ToDictionary(
            item => SafePackagePath.Normalize(item.Path),
            StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var zip = ZipFile.OpenRead(archivePath);
            foreach (var entry in zip.Entries)
            {
                // Entries with an empty Name are directory entries; folders are created from the
                // file paths instead.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    continue;
                }
                var normalized = SafePackagePath.Normalize(entry.FullName);
                // The seen set catches an entry that appears twice, including names that differ
                // only in case, since the comparer ignores case.
                if (!seen.Add(normalized) || !expected.TryGetValue(normalized, out var expectedFile))
                {
                    throw new PackageDeploymentException("PKG-004", "Archive contains an unexpected or duplicate file.");
                }
                if (entry.Length != expectedFile.Size)
                {
                    throw new PackageDeploymentException("PKG-001", "Extracted file size does not match manifest.");
                }
                var destination = SafePackagePath.Under(stagingRoot, normalized);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var input = entry.Open();
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81_920];
                long total = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Stopping as soon as the count passes the manifest size bounds what one entry
                    // can write; a 1,000-byte entry, for example, is cut off at the first read
                    // that takes the total past 1,000.
                    total = checked(total + read);
                    if (total > expectedFile.Size)
                    {
                        throw new PackageDeploymentException("PKG-001", "Extracted file exceeds manifest size.");
                    }
                    output.Write(buffer, 0, read);
                    hasher.AppendData(buffer, 0, read);
                }
                output.Flush(true);
                if (total != expectedFile.Size ||
                    !string.Equals(Convert.ToHexString(hasher.GetHashAndReset()), expectedFile.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new PackageDeploymentException("PKG-001", "Extracted file SHA-256 does not match manifest.");
                }
            }
            // Every entry in seen matched a manifest key, so a smaller count means a listed file
            // was absent.
            if (seen.Count != expected.Count)
            {
                throw new PackageDeploymentException("PKG-004", "Archive is missing a manifest file.");
            }
        }
        catch (InvalidDataException error)
        {
            throw new PackageDeploymentException("PKG-004", "Package archive is invalid.", error);
        }
    }

    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// root, refusing any existing level that is a symbolic link or junction.
    /// </summary>
    private static void RejectReparsePoints(string path)
    {
        var current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new PackageDeploymentException("PKG-004", "Staging path cannot use links or junctions.");
            }
            current = Path.GetDirectoryName(current);
        }
    }
}
