/*
 * Reads a license file as strict UTF-8 text after resolving its full path. A missing file returns
 * null, while a file over 64 KiB, or a link or junction anywhere on its path, throws
 * InvalidDataException.
 */
using System.IO;
using System.Text;

namespace ZalraVio.RuntimeGuard;

public sealed class SecureRuntimeLicenseReader : IRuntimeLicenseReader
{
    public string? Read(string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full)) return null;
        RejectReparsePoints(full);
        var info = new FileInfo(full);
        // The limit is 65536 bytes, so a file of exactly that size is still read.
        if (info.Length > 64 * 1024) throw new InvalidDataException("License file is too large.");
        // Disables the byte-order mark and throws on invalid byte sequences instead of
        // substituting characters.
        return File.ReadAllText(full, new UTF8Encoding(false, true));
    }

    private static void RejectReparsePoints(string path)
    {
        // Walks from the file up through each parent until GetDirectoryName returns null at the
        // root.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("License path cannot use links or junctions.");
        }
    }
}
