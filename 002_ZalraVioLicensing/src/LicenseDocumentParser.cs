/*
 * Turns a license JSON string into a LicenseEnvelope in three stages: emptiness and size checks, a
 * strict JsonDocument pass that rejects duplicate property names at any depth, then typed
 * deserialization followed by required-value checks. JSON, format and invalid-data exceptions
 * raised along the way become a false return with a message, while any other exception propagates
 * to the caller.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalraVio.Licensing;

public sealed class LicenseDocumentParser
{
    /// <summary>
    /// Names must match exactly in camelCase, and any JSON property with no matching member makes
    /// deserialization throw a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public bool TryParse(string json, out LicenseEnvelope? envelope, out string error)
    {
        envelope = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "License document is empty.";
            return false;
        }
        // The limit counts UTF-8 bytes, not characters: 40,000 characters that each take two bytes
        // encode to 80,000 bytes and exceed the 65,536 limit.
        if (Encoding.UTF8.GetByteCount(json) > ZalraVioLicenseContract.MaximumDocumentBytes)
        {
            error = "License document is too large.";
            return false;
        }
        try
        {
            // This parse enforces the comment, trailing-comma and depth rules and feeds the
            // duplicate check; the document is then discarded and the string is deserialized again
            // below.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16
            });
            RejectDuplicateProperties(document.RootElement);
            envelope = JsonSerializer.Deserialize<LicenseEnvelope>(json, Options) ?? throw new JsonException("License document is null.");
            ValidateRequiredValues(envelope);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidDataException)
        {
            error = "Invalid license document: " + exception.Message;
            envelope = null;
            return false;
        }
    }

    /// <summary>
    /// Runs after deserialization because it reads typed members; every failure throws
    /// InvalidDataException, which TryParse turns into an error message.
    /// </summary>
    private static void ValidateRequiredValues(LicenseEnvelope envelope)
    {
        var payload = envelope.Payload;
        if (string.IsNullOrWhiteSpace(envelope.Algorithm) ||
            string.IsNullOrWhiteSpace(envelope.KeyId) ||
            string.IsNullOrWhiteSpace(envelope.Signature) ||
            string.IsNullOrWhiteSpace(payload.ProductId) ||
            string.IsNullOrWhiteSpace(payload.LicenseId) ||
            string.IsNullOrWhiteSpace(payload.MachineId) ||
            string.IsNullOrWhiteSpace(payload.MachineIdVersion) ||
            string.IsNullOrWhiteSpace(payload.LicenseType) ||
            string.IsNullOrWhiteSpace(payload.Status) ||
            string.IsNullOrWhiteSpace(payload.MinimumProductVersion) ||
            payload.Entitlements is null ||
            payload.Entitlements.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidDataException("License document has missing required values.");
        }

        // Format "D" accepts only the hyphenated 36-character form such as
        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301; braced or hyphenless forms fail.
        if (!Guid.TryParseExact(payload.LicenseId, "D", out _))
        {
            throw new InvalidDataException("License ID must be a canonical UUID.");
        }

        // Comparison is ordinal, so "runtime.full" and "Runtime.Full" count as two distinct
        // entitlements.
        if (payload.Entitlements.Count != payload.Entitlements.Distinct(StringComparer.Ordinal).Count())
        {
            throw new InvalidDataException("License entitlements contain duplicates.");
        }
    }

    /// <summary>
    /// Recurses through objects and arrays, so a repeated name is caught inside nested objects and
    /// inside objects within arrays, not only at the root.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind is JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    throw new JsonException("Duplicate JSON property: " + property.Name);
                }
                RejectDuplicateProperties(property.Value);
            }
            return;
        }
        if (element.ValueKind is JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                RejectDuplicateProperties(item);
            }
        }
    }
}
