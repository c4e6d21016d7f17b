/*
 * Reads and atomically replaces the license JSON file at a fixed full path. Reads and writes both
 * refuse a path where the file or any parent folder is a link or junction. Reads are capped at 64
 * KiB and use strict UTF-8. Writes go to a uniquely named temp file, which is flushed to disk and
 * then moved over the target.
 */
using System.Text;

namespace ZalraVio.Launcher;

public sealed class LicenseFileStore : ILauncherLicenseStore
{
    private readonly string _path;

    public LicenseFileStore(string path) => _path = Path.GetFullPath(path);

    public string? Read()
    {
        // A missing file returns null, which the controller treats as no license.
        if (!File.Exists(_path)) return null;
        RejectReparsePoints(_path);
        var info = new FileInfo(_path);
        if (info.Length > 64 * 1024L) throw new InvalidDataException("License file is too large.");
        return File.ReadAllText(_path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true));
    }

    public void WriteAtomic(string licenseJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseJson);
        var directory = Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("License directory is unavailable.");
        Directory.CreateDirectory(directory);
        RejectReparsePoints(directory);
        var temp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(licenseJson);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // The target is only replaced after the new content has been fully written and
            // flushed.
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            // Removes the temp file if writing or the move failed. After a successful move the
            // temp file no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void RejectReparsePoints(string path)
    {
        // Walks from the path up to the root and checks each element that exists.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("License path cannot use links or junctions.");
            }
        }
    }
}
