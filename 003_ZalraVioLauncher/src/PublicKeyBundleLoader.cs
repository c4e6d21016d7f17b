/*
 * Loads the public key bundle file into a key ring for license signature checks. The JSON is
 * parsed first to reject duplicate property names at any depth. It is then deserialized with exact
 * camelCase names and no unknown members. Finally the schema version must be 1, and each key must
 * have an ID, the ES256 algorithm and key data. Any problem throws InvalidDataException.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalraVio.Licensing;

namespace ZalraVio.Launcher;

public sealed class PublicKeyBundle
{
    public required int SchemaVersion { get; init; }
    public required IReadOnlyList<PublicKeyEntry> Keys { get; init; }
}

public sealed class PublicKeyEntry
{
    public required string KeyId { get; init; }
    public required string Algorithm { get; init; }
    public required string SubjectPublicKeyInfo { get; init; }
}

public static class PublicKeyBundleLoader
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static ILicensePublicKeyRing Load(string path)
    {
        var json = File.ReadAllText(path);
        using var document = JsonDocument.Parse(json);
        // Duplicate names are checked on the parsed document before deserializing, so a bundle
        // with a repeated property is refused outright.
        RejectDuplicates(document.RootElement);
        var bundle = JsonSerializer.Deserialize<PublicKeyBundle>(json, Options)
            ?? throw new InvalidDataException("Public key bundle is empty.");
        if (bundle.SchemaVersion != 1) throw new InvalidDataException("Unsupported public key bundle schema.");
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in bundle.Keys)
        {
            // TryAdd fails on a repeated key ID, so a second entry cannot replace the first.
            if (string.IsNullOrWhiteSpace(key.KeyId)
                || !string.Equals(key.Algorithm, "ES256", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(key.SubjectPublicKeyInfo)
                || !keys.TryAdd(key.KeyId, key.SubjectPublicKeyInfo))
            {
                throw new InvalidDataException("Public key bundle contains an invalid or duplicate key.");
            }
        }
        return new InMemoryLicensePublicKeyRing(keys);
    }

    /// <summary>
    /// Recurses through objects and arrays. Each object gets its own name set, so the same name may
    /// appear in sibling objects.
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate key bundle property.");
                RejectDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
        }
    }
}
