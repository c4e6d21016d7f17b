/*
 * Holds the clock, machine-ID and license-storage abstractions that LauncherController depends on,
 * plus production implementations. The machine ID comes from MachineIdService fed by a Windows
 * fingerprint source.
 */
using ZalraVio.Licensing;

namespace ZalraVio.Launcher;

public interface ISystemClock { DateTimeOffset UtcNow { get; } }
public sealed class SystemClock : ISystemClock { public DateTimeOffset UtcNow => DateTimeOffset.UtcNow; }

public interface ILauncherMachineIdProvider
{
    string GetMachineId();
}

public interface ILauncherLicenseStore
{
    string? Read();
    void WriteAtomic(string licenseJson);
}

public sealed class LauncherMachineIdProvider(MachineIdService service) : ILauncherMachineIdProvider
{
    public string GetMachineId() => service.Create(new WindowsMachineFingerprintSource());
}
