/*
 * Keeps one verified copy of the full installer and its manifest under cacheRoot/last-good for
 * rollback. Promote verifies both, builds a complete new folder beside last-good, then swaps it in
 * by directory renames so last-good is only replaced as a whole folder. TryLoad re-verifies the
 * stored pair on each call and returns null instead of throwing for known I/O and verification
 * errors. RemoveInvalid relies on TryLoad to decide whether the stored copy stays.
 */
namespace ZalraVio.PackageDeployment;

using System.Security.Cryptography;
using System.Text;

public sealed record CachedFullPackage(string InstallerPath, string Version);

public sealed class VerifiedFullPackageCache
{
    private const string LastGoodDirectoryName = "last-good";
    private const string ManifestFileName = "package-manifest.json";
    private PackageManifestVerifier manifestVerifier;
    private string cacheRoot;
    private string expectedProductId;
    public VerifiedFullPackageCache(
        PackageManifestVerifier manifestVerifier,
        string cacheRoot,
        string expectedProductId)
    {
        this.manifestVerifier = manifestVerifier; this.cacheRoot = cacheRoot;
        this.expectedProductId = expectedProductId;
    }

    public CachedFullPackage? TryLoad()
    {
        try
        {
            var lastGoodRoot = Path.Combine(Path.GetFullPath(cacheRoot), LastGoodDirectoryName);
            var manifestPath = Path.Combine(lastGoodRoot, ManifestFileName);
            var installerPath = Path.Combine(lastGoodRoot, "ZalraVioFullSetup.exe");
            // A missing manifest or installer means there is no cache, which is not treated as an
            // error.
            if (!File.Exists(manifestPath) || !File.Exists(installerPath))
            {
                return null;
            }
            // Each of the three paths is checked on its own; parents of lastGoodRoot are not
            // inspected here.
            RejectReparsePoint(lastGoodRoot);
            RejectReparsePoint(manifestPath);
            RejectReparsePoint(installerPath);
            var manifest = File.ReadAllText(manifestPath, Encoding.UTF8);
            var payload = manifestVerifier.Verify(manifest, expectedProductId);
            // The installer hash is recomputed on every load, so a file changed after Promote is
            // rejected here rather than returned.
            VerifyInstaller(payload, installerPath);
            return new CachedFullPackage(installerPath, payload.Version);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or
            PackageDeploymentException)
        {
            return null;
        }
    }

    public void Promote(string installerPath, string manifestJson)
    {
        // Verification comes before any disk change, so a bad installer or manifest leaves the
        // existing last-good untouched.
        var payload = manifestVerifier.Verify(manifestJson, expectedProductId);
        VerifyInstaller(payload, installerPath);
        var root = Path.GetFullPath(cacheRoot);
        Directory.CreateDirectory(root);
        RejectReparsePoint(root);
        var temporary = Path.Combine(root, "next-" + Guid.NewGuid().ToString("N"));
        var destination = Path.Combine(root, LastGoodDirectoryName);
        var previous = Path.Combine(root, "previous-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            var stagedInstaller = Path.Combine(temporary, "ZalraVioFullSetup.exe");
            CopyAndFlush(installerPath, stagedInstaller);
            WriteAndFlush(Path.Combine(temporary, ManifestFileName), manifestJson);
            // The current last-good is renamed aside rather than deleted, so it can be put back if
            // the next rename fails.
            if (Directory.Exists(destination))
            {
                Directory.Move(destination, previous);
            }
            try
            {
                Directory.Move(temporary, destination);
            }
            catch
            {
                // The old folder is restored only while last-good is absent, so a folder that did
                // arrive is not overwritten.
                if (Directory.Exists(previous) && !Directory.Exists(destination))
                {
                    Directory.Move(previous, destination);
                }
                throw;
            }
            if (Directory.Exists(previous))
            {
                Directory.Delete(previous, recursive: true);
            }
        }
        finally
        {
            // This still exists only if the swap did not happen, because a successful move leaves
            // no temporary folder.
            if (Directory.Exists(temporary))
            {
                Directory.Delete(temporary, recursive: true);
            }
        }
    }

    /// <summary>
    /// Evicts the last-good installer after it failed; a copy that now holds another version stays.
    /// </summary>
    public void RemoveInvalid(string version)
    {
        var lastGoodRoot = Path.Combine(Path.GetFullPath(cacheRoot), LastGoodDirectoryName);
        // Deletes unless a readable last-good holds a different version; asked to remove "2.0", it
        // keeps a verified "2.1", but deletes "2.0" and also deletes any copy TryLoad rejects.
        if (!Directory.Exists(lastGoodRoot) || TryLoad() is { } current && current.Version != version)
        {
            return;
        }
        Directory.Delete(lastGoodRoot, recursive: true);
    }

    private static void VerifyInstaller(PackageManifestPayload payload, string installerPath)
    {
        // The manifest must list exactly one file, and its normalized path must equal the
        // installer name, so a multi-file package is refused.
        var file = payload.Files.SingleOrDefault(
            candidate => string.Equals(
                SafePackagePath.Normalize(candidate.Path),
                "ZalraVioFullSetup.exe",
                StringComparison.OrdinalIgnoreCase));
        if (file is null || payload.Files.Count != 1)
        {
            throw new PackageDeploymentException("PKG-010", "Rollback cache is not a Full Package Installer.");
        }
        var info = new FileInfo(installerPath);
        // Size is compared first so a wrong-length file fails without being read;
        // Convert.ToHexString yields uppercase hex, hence the case-insensitive compare.
        if (!info.Exists || info.Length != file.Size || !string.Equals(Sha256(installerPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new PackageDeploymentException("PKG-010", "Rollback installer hash does not match its signed manifest.");
        }
    }
    private static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    private static void CopyAndFlush(string source, string destination)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew fails if the target exists, which cannot happen here because the target sits
        // in a freshly created folder.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
        output.Flush(true);
    }

    private static void WriteAndFlush(string path, string content)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var bytes = new UTF8Encoding(false).GetBytes(content);
        stream.Write(bytes);
        stream.Flush(true);
    }

    private static void RejectReparsePoint(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new PackageDeploymentException("PKG-010", "Rollback cache cannot use links or junctions.");
        }
    }
}
