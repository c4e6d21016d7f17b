/*
 * Converts bytes to and from unpadded base64 using the URL-safe '-' and '_' characters. Decoding
 * rejects whitespace and impossible lengths, restores padding, and returns false rather than
 * throwing.
 */
using System;
using System.Linq;

namespace ZalraVio.Licensing;

internal static class Base64Url
{
    public static bool TryDecode(string? value, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();

        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var normalized = value.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 can never come from whole bytes; for example, 5 characters carry 30
        // bits, which is too few for a fourth byte.
        if (normalized.Length % 4 == 1)
        {
            return false;
        }

        // This adds '=' up to a multiple of four: a length of 6 gets two, and a length of 8 gets
        // none.
        normalized = normalized.PadRight(
            normalized.Length + ((4 - (normalized.Length % 4)) % 4),
            '=');

        try
        {
            bytes = Convert.FromBase64String(normalized);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
