/*
 * Gets the machine id by passing a Windows fingerprint source to MachineIdService.Create.
 */
using ZalraVio.Licensing;

namespace ZalraVio.RuntimeGuard;

public sealed class WindowsRuntimeMachineIdProvider : IRuntimeMachineIdProvider
{
    private readonly MachineIdService _service = new();
    public string GetMachineId() => _service.Create(new WindowsMachineFingerprintSource());
}
