/*
 * Builds fixed locations under the machine-wide application data folder, where the launcher keeps
 * its license file.
 */
namespace ZalraVio.Launcher;

public static class LauncherPaths
{
    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalraVio NewGenV10");
    public static string LicenseV1Path => Path.Combine(DataRoot, "Licensing", "license-v1.json");
}
