/*
 * Runs the verified full-package installer silently and turns its exit code into a restart flag.
 * The path must name an existing ZalraVioFullSetup.exe. When the isolated-test variable is set,
 * the installer and its log must both lie under the lab root's qa folder. A normal run launches
 * through the shell with the runas verb, while an isolated run starts directly with no window.
 * Start errors, a declined elevation and unexpected exit codes all throw PKG-007.
 */
using System.ComponentModel;
using System.Diagnostics;
namespace ZalraVio.PackageDeployment;

public sealed class InnoFullPackageInstallerRunner : IFullPackageInstallerRunner
{
    public async Task<bool> InstallAsync(string installerPath, string logPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = Path.GetFullPath(installerPath);
        if (!File.Exists(path) || !string.Equals(Path.GetFileName(path), "ZalraVioFullSetup.exe",
                StringComparison.OrdinalIgnoreCase))
            throw new PackageDeploymentException("PKG-007", "Verified Full Package Installer was not found.");
        var log = Path.GetFullPath(logPath);
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // Only the exact string "1" turns on isolated mode; an unset variable or any other value
        // gives a normal shell-launched run.
        var isolated = Environment.GetEnvironmentVariable("ZALRAVIO_ISOLATED_FULL_PACKAGE_TEST") == "1";
        if (isolated)
        {
            var root = Environment.GetEnvironmentVariable("ZALRAVIO_ISOLATED_LAB_ROOT");
            if (string.IsNullOrWhiteSpace(root) ||
                !IsInside(path, Path.Combine(root, "qa")) ||
                !IsInside(log, Path.Combine(root, "qa")))
                throw new PackageDeploymentException("PKG-007", "Isolated Full Package paths escaped the selected lab.");
        }

        var start = new ProcessStartInfo
        {
            FileName = path,
            Arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /CLOSEAPPLICATIONS /LOG=\"{log}\"",
            WorkingDirectory = Path.GetDirectoryName(path),
            UseShellExecute = !isolated,
            Verb = isolated ? string.Empty : "runas",
            CreateNoWindow = isolated
        };
        try
        {
            using var process = Process.Start(start) ??
                                throw new PackageDeploymentException("PKG-007",
                                    "Full Package Installer could not be started.");
            // CancellationToken.None means the caller's cancellation does not stop this wait once
            // the installer has started, so the exit code is always read.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            // Exit code 0 returns false and 5 returns true, which the caller maps to NeedsRestart;
            // any other code throws.
            return process.ExitCode switch
            {
                0 => false,
                5 => true,
                _ => throw new PackageDeploymentException("PKG-007",
                    $"Full Package Installer failed with exit code {process.ExitCode}.")
            };
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // The code treats native error 1223 as the user refusing the elevation prompt; other
            // Win32 start errors fall to the next handler.
            throw new PackageDeploymentException("PKG-007", "Administrator permission was cancelled.", exception);
        }
        catch (Win32Exception exception)
        {
            throw new PackageDeploymentException("PKG-007", "Full Package Installer could not be started.",
                exception);
        }
    }

    private static bool IsInside(string path, string root)
    {
        var full = Path.GetFullPath(path);
        // Appending a separator stops a sibling with the same prefix from matching: against root
        // C:\lab\qa, C:\lab\qa2\x.exe fails and C:\lab\qa\x.exe passes, ignoring case.
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return full.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }
}
