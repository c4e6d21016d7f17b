/*
 * Builds the exact bytes a manifest signature covers, as compact UTF-8 JSON with a fixed field
 * order. Files are sorted by ordinal path and written with forward slashes, and both hash fields
 * are upper-cased, so hash casing in the received manifest does not change the bytes.
 */
using System.Text.Json;
namespace ZalraVio.PackageDeployment;

public static class PackageManifestCanonicalizer
{
    public static byte[] GetSigningBytes(PackageManifestPayload payload)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) {
        writer.WriteStartObject();
        writer.WriteString("productId", payload.ProductId);
        writer.WriteString("version", payload.Version);
        writer.WriteString("packageType", payload.PackageType);
        writer.WriteNumber("archiveSize", payload.ArchiveSize);
        writer.WriteString("archiveSha256", payload.ArchiveSha256.ToUpperInvariant());
        writer.WriteStartArray("files");
        // Sorting uses each path as given, before backslashes are turned into slashes.
        foreach (var file in payload.Files.OrderBy(item => item.Path, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("path", file.Path.Replace('\\', '/'));
            writer.WriteNumber("size", file.Size);
            writer.WriteString("sha256", file.Sha256.ToUpperInvariant());
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject(); }
        // The writer is disposed before ToArray so its buffered output reaches the stream.
        return stream.ToArray();
    }
}
