/*
 * Works out what the launcher may offer for a product. ReadInstalled classifies the machine from
 * two pieces of evidence, the TemplateSelector executable under the install root and a small JSON
 * version marker, and Decide turns that classification plus the available release version into an
 * action and a button label. Both accept only plain major.minor.patch versions, checked by one
 * shared parser.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalraVio.Launcher.App;

internal static partial class ReleaseAvailability
{
    /// <summary>
    /// The marker lives in machine-wide common application data, so it is shared by every user on
    /// the machine.
    /// </summary>
    public static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalraVio NewGenV10",
        "Installation", "installed-version.json");

    public static InstalledProduct ReadInstalled(string installRoot, string markerPath, string productId)
    {
        var binaries = File.Exists(Path.Combine(installRoot, "TemplateSelector", "ZalraVio.TemplateSelector.exe"));
        var marker = File.Exists(markerPath);
        // Neither the executable nor the marker exists, so this counts as a clean machine rather
        // than a broken install.
        if (!binaries && !marker)
        {
            return new InstalledProduct(InstallationKind.NotInstalled, null);
        }
        // Exactly one of the two exists, which is treated as a damaged install.
        if (!binaries || !marker)
        {
            return new InstalledProduct(InstallationKind.RepairRequired, null);
        }
        try
        {
            // A marker over 4096 bytes is rejected before it is read or parsed.
            if (new FileInfo(markerPath).Length > 4096)
            {
                return new InstalledProduct(InstallationKind.RepairRequired, null);
            }
            using var document = JsonDocument.Parse(File.ReadAllText(markerPath));
            var root = document.RootElement;
            // The marker must declare schema 1 and name the same product; a marker for another
            // product id counts as damaged, not missing.
            if (root.GetProperty("schemaVersion").GetInt32() != 1 || root.GetProperty("productId").GetString() != productId)
            {
                return new InstalledProduct(InstallationKind.RepairRequired, null);
            }
            var installedVersion = root.GetProperty("version").GetString();
            return TryVersion(installedVersion, out _)
                ? new InstalledProduct(InstallationKind.Installed, installedVersion)
                : new InstalledProduct(InstallationKind.RepairRequired, null);
        }
        catch (Exception exception) when (
            exception is JsonException
            or IOException
            or UnauthorizedAccessException
            or InvalidOperationException
            or KeyNotFoundException
            or FormatException)
        {
            // Missing properties raise KeyNotFoundException, a value of the wrong JSON kind raises
            // InvalidOperationException and a number outside Int32 raises FormatException; all of
            // these, plus parse and file errors, map to RepairRequired, while other exception
            // types propagate.
            return new InstalledProduct(InstallationKind.RepairRequired, null);
        }
    }

    public static ReleaseDecision Decide(InstalledProduct installed, string availableVersion)
    {
        // A bad available version throws whatever the installed state, so no decision is made from
        // it.
        if (!TryVersion(availableVersion, out var available))
        {
            throw new InvalidDataException("Current Release version is invalid.");
        }
        if (installed.Kind == InstallationKind.NotInstalled)
        {
            return new ReleaseDecision(ReleaseAction.Install, null, availableVersion);
        }
        // Any state other than Installed, or an unparseable installed version, yields
        // RepairRequired and passes on whatever version was recorded, which ReadInstalled leaves
        // null.
        if (installed.Kind != InstallationKind.Installed ||
            !TryVersion(installed.Version, out var installedVersion))
        {
            return new ReleaseDecision(ReleaseAction.RepairRequired, installed.Version, availableVersion);
        }
        // Version compares each part numerically: installed 1.2.0 against 1.10.0 compares 2 with
        // 10 and gives Update, where a string comparison would not.
        var comparison = installedVersion.CompareTo(available);
        return new ReleaseDecision(
            comparison > 0 ? ReleaseAction.DowngradeBlocked : comparison == 0 ? ReleaseAction.Current : ReleaseAction.Update,
            installed.Version,
            availableVersion);
    }

    private static bool TryVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        // The regex alone is not enough: "99999999999.0.0" matches it, but Version.TryParse
        // rejects parts beyond Int32, so it is refused too; on failure the out value stays 0.0.0.
        if (value is null || !StableVersion().IsMatch(value) || !Version.TryParse(value, out var parsed))
        {
            return false;
        }
        version = parsed;
        return true;
    }

    /// <summary>
    /// Exactly three dot-separated parts with no leading zeros and no suffix: "1.2.3" passes, while
    /// "1.02.3", "1.2" and "1.2.3-beta" do not.
    /// </summary>
    [GeneratedRegex("^(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)$", RegexOptions.CultureInvariant)]
    private static partial Regex StableVersion();
}

internal enum InstallationKind { NotInstalled, Installed, RepairRequired }

internal sealed record InstalledProduct(InstallationKind Kind, string? Version);

internal enum ReleaseAction { Install, Update, Current, DowngradeBlocked, RepairRequired }

internal sealed record ReleaseDecision(ReleaseAction Action, string? InstalledVersion, string AvailableVersion)
{
    /// <summary>
    /// Only Install and Update permit a download; Current, DowngradeBlocked and RepairRequired do
    /// not.
    /// </summary>
    public bool CanDownload => Action is ReleaseAction.Install or ReleaseAction.Update;

    /// <summary>
    /// The default arm covers RepairRequired and any undefined enum value.
    /// </summary>
    public string ButtonText => Action switch
    {
        ReleaseAction.Install => "ดาวน์โหลดและติดตั้ง " + AvailableVersion,
        ReleaseAction.Update => "อัปเดตเป็น " + AvailableVersion,
        ReleaseAction.Current => "เป็นเวอร์ชันล่าสุดแล้ว",
        ReleaseAction.DowngradeBlocked => "ไม่อนุญาตให้ติดตั้งรุ่นเก่าทับ",
        _ => "ต้องตรวจสอบการติดตั้ง"
    };
}
