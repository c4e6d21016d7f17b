namespace ZalraVio.PackageDeployment;

/// <summary>
/// The one rule for package paths: relative and '/'-separated, with no root, drive, empty, "." or
/// ".." part. Anything else is PKG-004.
/// </summary>
public static class SafePackagePath
{
    public static string Normalize(string path)
    {
        // Backslashes count as separators, as they do in the signed manifest bytes.
        var parts = (path ?? string.Empty).Replace('\\', '/').Split('/');
        if (parts.Any(part => part.Length == 0 || part is "." or ".." || part.Contains(':')))
        {
            throw new PackageDeploymentException("PKG-004", "Package path is not a safe relative path.");
        }
        return string.Join('/', parts);
    }

    public static string Under(string root, string path)
    {
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(parent, Normalize(path)));
        if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
        {
            throw new PackageDeploymentException("PKG-004", "Package path escapes its root.");
        }
        return full;
    }
}
