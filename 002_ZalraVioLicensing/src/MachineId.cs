/*
 * Derives a stable machine ID from named system values. Components from an
 * IMachineFingerprintSource are normalized, filtered and sorted, written as a versioned canonical
 * text, hashed with SHA-256 and rendered after an "RJ2-" prefix as five groups of four Crockford
 * Base32 characters. IsValidFormat checks only that shape. The Windows source reads the values
 * from the registry, and a null or blank value is dropped during normalization instead of causing
 * a failure.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraVio.Licensing;

public sealed partial class MachineIdService
{
    /// <summary>
    /// These are compared after normalization, which uppercases and collapses whitespace, so "To be
    /// filled by O.E.M." is also dropped.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.Ordinal)
    {
        "NONE", "UNKNOWN", "DEFAULT STRING", "SYSTEM PRODUCT NAME", "TO BE FILLED BY O.E.M."
    };

    public string Create(IMachineFingerprintSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Sorting by key makes the canonical text, and so the ID, independent of the order in
        // which the source returns components.
        var components = source.ReadComponents()
            .Select(pair => new KeyValuePair<string, string>(NormalizeKey(pair.Key), NormalizeValue(pair.Value)))
            .Where(pair => SafeKey().IsMatch(pair.Key) && pair.Value.Length > 0 && !Placeholders.Contains(pair.Value))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray();
        if (components.Length < 2)
        {
            throw new InvalidOperationException("At least two stable machine identity components are required.");
        }
        // This check is needed because distinct raw keys can collide once normalized; for example,
        // "system product" and "SYSTEM-PRODUCT" both become "SYSTEM-PRODUCT".
        if (components.Select(pair => pair.Key).Distinct(StringComparer.Ordinal).Count() != components.Length)
        {
            throw new InvalidOperationException("Machine identity component names must be unique after normalization.");
        }
        var canonical = new StringBuilder("ZALRAVIO|MACHINE-ID|V2\n");
        foreach (var pair in components)
        {
            canonical.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
        }
        // A 32-byte digest encodes to 52 characters; the first 20, which hold 100 bits, become the
        // five 4-character groups.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString()));
        var encoded = CrockfordBase32(digest)[..20];
        return "RJ2-" + string.Join('-', Enumerable.Range(0, 5).Select(i => encoded.Substring(i * 4, 4)));
    }

    public bool IsValidFormat(string? machineId) => machineId is not null && MachineIdPattern().IsMatch(machineId);

    /// <summary>
    /// Spaces in keys become hyphens after whitespace runs collapse, so "  base  board " becomes
    /// "BASE-BOARD".
    /// </summary>
    private static string NormalizeKey(string value) => Normalize(value).Replace(' ', '-');

    private static string NormalizeValue(string value) => Normalize(value);

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        // FormKC folds compatibility characters such as full-width letters into their plain forms
        // before trimming and uppercasing, so equivalent spellings hash the same.
        var normalized = value.Normalize(NormalizationForm.FormKC).Trim();
        normalized = Whitespace().Replace(normalized, " ");
        return normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Packs bits big-endian into a buffer and emits one symbol per 5 bits; any leftover bits are
    /// left-aligned and zero-padded into a final symbol. The alphabet omits I, L, O and U.
    /// </summary>
    private static string CrockfordBase32(ReadOnlySpan<byte> data)
    {
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var builder = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;
        foreach (var value in data)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                builder.Append(alphabet[(buffer >> bits) & 31]);
            }
        }
        if (bits > 0)
        {
            builder.Append(alphabet[(buffer << (5 - bits)) & 31]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Keys must start with a letter or digit and hold at most 64 characters of uppercase letters,
    /// digits, spaces and hyphens; other keys are dropped.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9][A-Z0-9 -]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeKey();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    [GeneratedRegex("^RJ2-[0-9A-HJKMNP-TV-Z]{4}(?:-[0-9A-HJKMNP-TV-Z]{4}){4}$", RegexOptions.CultureInvariant)]
    private static partial Regex MachineIdPattern();
}

public sealed class WindowsMachineFingerprintSource : IMachineFingerprintSource
{
    public IReadOnlyDictionary<string, string> ReadComponents()
    {
        // Throws instead of returning an empty set, so Create fails with a platform error on other
        // systems.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows machine identity is available only on Windows.");
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["machine-guid"] = ReadRegistry(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            ["system-product"] = JoinNonEmpty(
                ReadRegistry(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
                ReadRegistry(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
                ReadRegistry(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemSKU")),
            ["baseboard"] = JoinNonEmpty(
                ReadRegistry(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer"),
                ReadRegistry(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"))
        };
        return values;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadRegistry(Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view, string subKey, string valueName)
    {
        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.OpenSubKey(subKey);
        return key?.GetValue(valueName, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    /// <summary>
    /// Returns null when every part is blank, so the whole component is dropped; otherwise the
    /// trimmed parts are joined with '|', so " A ", null and "B" give "A|B".
    /// </summary>
    private static string? JoinNonEmpty(params string?[] values)
    {
        var joined = values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()).ToArray();
        return joined.Length > 0 ? string.Join('|', joined) : null;
    }
}
