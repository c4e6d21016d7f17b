/*
 * Defines the launcher's states and the immutable snapshot shown for each one. Activation is
 * allowed in any state except Error, and downloading only once activated.
 */
using ZalraVio.Licensing;

namespace ZalraVio.Launcher;

public enum LauncherState
{
    ActivationRequired,
    ActivatedNotInstalled,
    Error,
}

public sealed record LauncherSnapshot(
    LauncherState State,
    string MachineId,
    LicenseStatus LicenseStatus,
    string ErrorCode,
    string Message,
    string? LicenseId = null)
{
    public bool IsActivated => State is LauncherState.ActivatedNotInstalled;
    public bool CanActivate => State is not LauncherState.Error;
    public bool CanDownload => State == LauncherState.ActivatedNotInstalled;
}
