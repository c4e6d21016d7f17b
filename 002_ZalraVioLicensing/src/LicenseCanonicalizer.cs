/*
 * Turns a license payload into one fixed byte sequence for signing or verifying. The output is
 * compact UTF-8 JSON with the fields in a set order, times as UTC, a missing expiry written as
 * null, and entitlements sorted ordinally. GetCanonicalText returns the same bytes decoded as a
 * string.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZalraVio.Licensing;

public static class LicenseCanonicalizer
{
    public static byte[] GetSigningBytes(LicensePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes it, before the stream is
        // copied. If it were removed, ToArray could miss buffered output.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            writer.WriteString("productId", payload.ProductId);
            writer.WriteString("licenseId", payload.LicenseId);
            writer.WriteString("machineId", payload.MachineId);
            writer.WriteString("machineIdVersion", payload.MachineIdVersion);
            writer.WriteString("licenseType", payload.LicenseType);
            writer.WriteString("status", payload.Status);
            // Converting to UTC makes the same instant give the same bytes whatever offset it was
            // stored with.
            writer.WriteString("issuedAt", payload.IssuedAt.ToUniversalTime());
            writer.WriteString("notBefore", payload.NotBefore.ToUniversalTime());
            if (payload.ExpiresAt is { } exp)
                writer.WriteString("expiresAt", exp.ToUniversalTime());
            else
                writer.WriteNull("expiresAt");
            writer.WriteString("minimumProductVersion", payload.MinimumProductVersion);
            writer.WriteStartArray("entitlements");

            // An ordinal sort makes the caller's list order irrelevant to the bytes. Duplicates
            // are kept.
            foreach (var entitlement in payload.Entitlements.Order(StringComparer.Ordinal))
            {
                writer.WriteStringValue(entitlement);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    public static string GetCanonicalText(LicensePayload payload)
    {
        return Encoding.UTF8.GetString(GetSigningBytes(payload));
    }
}
