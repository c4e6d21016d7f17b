using System.Security.Cryptography;
using ZalraVio.Licensing;
using ZalraVio.PackageDeployment;

namespace ZalraVio.Launcher.App;

/// <summary>
/// The launcher's start. Its window is not in the files, so this console start creates the real
/// classes and runs one typed command a job; server endpoints are full URLs from settings.
/// </summary>
internal static class Program
{
    private const string Usage = "usage: status | activate CODE | transfer CODE LICENSE_ID | request-transfer LICENSE_ID | check | install";

    public static Task<int> Main(string[] args) => RunAsync(args, Console.In, Console.Out, CancellationToken.None);

    public static async Task<int> RunAsync(string[] args, TextReader input, TextWriter output, CancellationToken cancellationToken)
    {
        var productId = ZalraVioLicenseContract.ProductId;
        var version = ZalraVioLicenseContract.InitialProductVersion;
        var keyRing = PublicKeyBundleLoader.Load(Path.Combine(AppContext.BaseDirectory, "license-public-keys.json"));
        var machineIdService = new MachineIdService();
        // Outside Windows the registry is missing, so the machine ID must come from this setting.
        var machineIdSetting = Environment.GetEnvironmentVariable("ZALRAVIO_MACHINE_ID");
        ILauncherMachineIdProvider machineIds = string.IsNullOrWhiteSpace(machineIdSetting)
            ? new LauncherMachineIdProvider(machineIdService)
            : new IsolatedMachineIdProvider(machineIdSetting);
        var validator = new LicenseValidator(new LicenseDocumentParser(), new LicenseSignatureVerifier(keyRing), machineIdService);
        var controller = new LauncherController(machineIds, new LicenseFileStore(LauncherPaths.LicenseV1Path),
            new ActivationCodeDecoder(), validator, new SystemClock(), version);
        var snapshot = controller.Initialize();
        var verifier = new PackageManifestVerifier(keyRing);
        // TransactionalPackageInstaller writes installed-version.json here, at ReleaseAvailability.MarkerPath.
        var installRoot = Path.Combine(LauncherPaths.DataRoot, "Installation");
        using var http = new HttpClient();
        try
        {
            switch (args)
            {
                case ["status"]:
                    Print(output, snapshot);
                    return 0;
                case ["activate", var code]:
                    var activated = controller.Activate(code);
                    Print(output, activated);
                    return activated.IsActivated ? 0 : 1;
                case ["transfer", var code, var licenseId]:
                    var transfer = new TransferLicenseApplication(controller).Apply(snapshot, code, licenseId, (current, incoming) =>
                    {
                        output.Write($"Replace the active licence {current} with {incoming}? [y/N] ");
                        return input.ReadLine()?.Trim() is "y" or "Y" or "yes";
                    });
                    output.WriteLine($"{transfer.Outcome} {transfer.Code}: {transfer.Message}");
                    Print(output, transfer.Snapshot);
                    return transfer.Outcome is TransferApplicationOutcome.Failed ? 1 : 0;
                case ["request-transfer", var licenseId]:
                    var receipt = await new TransferRequestService(http, Endpoint("ZALRAVIO_TRANSFER_REQUEST_URL")).RequestAsync(
                        new TransferRequestCommand(licenseId, snapshot.MachineId, version, Guid.NewGuid().ToString("D"),
                            Convert.ToHexString(RandomNumberGenerator.GetBytes(32))), cancellationToken);
                    output.WriteLine($"{receipt.RequestRef} {receipt.State} #{receipt.ProposedActivationOrdinal}: {receipt.Instruction}");
                    return 0;
                case ["check"] or ["install"]:
                    if (!snapshot.CanDownload)
                    {
                        output.WriteLine($"{snapshot.ErrorCode}: {snapshot.Message}");
                        return 1;
                    }
                    var authorization = new OnlinePackageAuthorizationClient(http, Endpoint("ZALRAVIO_PACKAGE_AUTHORIZATION_URL"), LauncherPaths.LicenseV1Path);
                    var decision = await new CurrentReleaseCheck(authorization, verifier, productId, version, installRoot)
                        .CheckAsync(snapshot.MachineId, snapshot.LicenseId!, cancellationToken);
                    output.WriteLine(decision.ButtonText);
                    if (args[0] == "check" || !decision.CanDownload) return 0;
                    var deployment = new PackageDeploymentService(authorization, verifier,
                        new PackageDownloader(http, PackageDownloadOptions.Production(new HashSet<string>())),
                        new SafePackageExtractor(), new TransactionalPackageInstaller(), new InnoFullPackageInstallerRunner(),
                        new VerifiedFullPackageCache(verifier, Path.Combine(LauncherPaths.DataRoot, "FullPackageCache"), productId),
                        Path.Combine(LauncherPaths.DataRoot, "Downloads"), installRoot);
                    var result = await deployment.DownloadAndInstallAsync(
                        new PackageAuthorizationRequest(productId, version, snapshot.MachineId, snapshot.LicenseId!),
                        new ConsoleProgress(output), cancellationToken, decision.AvailableVersion);
                    output.WriteLine($"{result.Status} {result.InstalledVersion} {result.FailedStage}: {result.Message}");
                    return result.Status is PackageDeploymentStatus.Failed ? 1 : 0;
                default:
                    output.WriteLine(Usage);
                    return 2;
            }
        }
        catch (PackageDeploymentException exception)
        {
            output.WriteLine($"{exception.Code}: {exception.Message}");
            return 1;
        }
        catch (HttpRequestException exception)
        {
            output.WriteLine($"NET-001: {exception.Message}");
            return 1;
        }
    }

    private static Uri Endpoint(string setting) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(setting), UriKind.Absolute, out var endpoint)
            ? endpoint
            : throw new PackageDeploymentException("NET-003", $"Set {setting} to the server endpoint as a full URL.");

    private static void Print(TextWriter output, LauncherSnapshot snapshot)
    {
        output.WriteLine($"State: {snapshot.State}");
        output.WriteLine($"Machine ID: {snapshot.MachineId}");
        output.WriteLine($"Code: {snapshot.ErrorCode}");
        output.WriteLine($"Message: {snapshot.Message}");
        output.WriteLine($"License ID: {snapshot.LicenseId ?? "—"}");
    }

    private sealed class ConsoleProgress(TextWriter output) : IProgress<DeploymentProgress>
    {
        public void Report(DeploymentProgress value) =>
            output.WriteLine($"[{value.Stage}] {value.Message}{(value.Percent is { } percent ? $" {percent:0}%" : "")}");
    }
}
