// The part of an application the launcher installs, and no more: the start-up decision, one
// protected action, each access snapshot printed, then stop.
using ZalraVio.Launcher;
using ZalraVio.Licensing;
using ZalraVio.RuntimeGuard;

// As in the launcher: the machine ID comes from this setting where given (it must be outside
// Windows), else from the Windows registry.
var machineIdSetting = Environment.GetEnvironmentVariable("ZALRAVIO_MACHINE_ID");
IRuntimeMachineIdProvider machineIds = string.IsNullOrWhiteSpace(machineIdSetting)
    ? new WindowsRuntimeMachineIdProvider()
    : new SettingMachineIdProvider(machineIdSetting);
var endpoint = Environment.GetEnvironmentVariable("ZALRAVIO_RUNTIME_AUTHORIZATION_URL")
    ?? throw new InvalidOperationException("Set ZALRAVIO_RUNTIME_AUTHORIZATION_URL to the licence server's runtime endpoint.");
var keyRing = PublicKeyBundleLoader.Load(Path.Combine(AppContext.BaseDirectory, "license-public-keys.json"));
var clock = new SystemRuntimeClock();
using var http = new HttpClient();
var guard = new RuntimeLicenseGuard(new SecureRuntimeLicenseReader(), machineIds,
    new LicenseValidator(new LicenseDocumentParser(), new LicenseSignatureVerifier(keyRing), new MachineIdService()), clock, http);
var options = new RuntimeGuardOptions("zalravio.runtime-guard-example", ZalraVioLicenseContract.InitialProductVersion,
    LauncherPaths.LicenseV1Path, new Uri(endpoint));
await using var coordinator = new RuntimeAccessCoordinator(guard, options,
    RuntimeRevalidationTestOptions.Create(TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(5)), clock);
coordinator.StatusChanged += (_, snapshot) =>
    Console.WriteLine($"{snapshot.State} {snapshot.Decision?.Code}: {snapshot.ThaiStatus}");

var startup = await guard.AuthorizeStartupAsync(options, CancellationToken.None);
Console.WriteLine($"Start-up decision: {startup.Code} {startup.Message}");
coordinator.Start(startup);
Console.WriteLine($"Protected action allowed: {await coordinator.AuthorizeActionAsync("example.protected-action")}");
await coordinator.StopAsync();

sealed class SettingMachineIdProvider(string machineId) : IRuntimeMachineIdProvider
{
    public string GetMachineId() => machineId;
}
