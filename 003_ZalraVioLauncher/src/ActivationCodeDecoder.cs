/*
 * Turns a user-entered activation code into license JSON text. It trims the input, checks the
 * length cap and the exact prefix, and converts the URL-safe Base64 remainder to standard Base64.
 * It then restores the padding and decodes the bytes as strict UTF-8. Failures return false with a
 * user-facing message instead of throwing.
 */
using System;
using System.Text;

namespace ZalraVio.Launcher;

public sealed class ActivationCodeDecoder
{
    public const string Prefix = "RJLIC1.";
    private const int MaximumCodeCharacters = 96 * 1024; // ~64 KiB signed license plus Base64 overhead
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public bool TryDecode(string? activationCode, out string licenseJson, out string error)
    {
        licenseJson = string.Empty;
        error = string.Empty;
        var code = activationCode?.Trim();
        if (string.IsNullOrWhiteSpace(code)) { error = "กรุณากรอก Activation Code"; return false; }
        if (code.Length > MaximumCodeCharacters || !code.StartsWith(Prefix, StringComparison.Ordinal))
        {
            error = "รูปแบบ Activation Code ไม่ถูกต้อง";
            return false;
        }
        try
        {
            var b64 = code[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            // A Base64 length with remainder 1 can never be valid, so it is rejected before
            // padding.
            if (b64.Length % 4 == 1) throw new FormatException();
            // Pads to a multiple of four: 10 characters get (4 - 2) % 4 = 2 '=' signs, and 12
            // characters get none.
            b64 = b64.PadRight(b64.Length + ((4 - b64.Length % 4) % 4), '=');
            licenseJson = StrictUtf8.GetString(Convert.FromBase64String(b64));
            return true;
        }
        catch (Exception exception) when (exception is FormatException or DecoderFallbackException)
        {
            error = "รูปแบบ Activation Code ไม่ถูกต้อง";
            licenseJson = string.Empty;
            return false;
        }
    }
}
