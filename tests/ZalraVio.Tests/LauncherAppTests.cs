using System.Net;
using ZalraVio.Launcher;
using ZalraVio.Launcher.App;
using ZalraVio.Licensing;
using ZalraVio.PackageDeployment;

namespace ZalraVio.Tests;

public class LauncherAppTests
{
    [Fact]
    public async Task Status_prints_the_state_and_code_for_the_machine_in_the_setting()
    {
        Environment.SetEnvironmentVariable("ZALRAVIO_MACHINE_ID", TestData.MachineId);
        try
        {
            var output = new StringWriter();
            Assert.Equal(0, await Program.RunAsync(["status"], TextReader.Null, output, CancellationToken.None));
            Assert.Contains("State: ActivationRequired", output.ToString());
            Assert.Contains($"Machine ID: {TestData.MachineId}", output.ToString());
            Assert.Contains("Code: LIC-001", output.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALRAVIO_MACHINE_ID", null);
        }
    }

    private sealed class CountingMachineIds : ILauncherMachineIdProvider
    {
        public int Calls { get; private set; }
        public string GetMachineId()
        {
            Calls++;
            return TestData.MachineId;
        }
    }

    [Fact]
    public void Transfer_checks_the_id_asks_before_replacing_and_passes_on_the_controllers_refusal()
    {
        var machineIds = new CountingMachineIds();
        var controller = new LauncherController(machineIds, new LicenseFileStore(Path.Combine(TestData.TempDir(), "license-v1.json")),
            new ActivationCodeDecoder(), TestData.Validator(), new SystemClock());
        var current = controller.Initialize();
        var application = new TransferLicenseApplication(controller);
        var code = TestData.ActivationCode(TestData.LicenseJson());
        var calls = machineIds.Calls;

        var badId = application.Apply(current, code, "not-a-guid", (_, _) => true);
        Assert.Equal((TransferApplicationOutcome.Failed, "TRN-701"), (badId.Outcome, badId.Code));

        // A different licence active on this machine is replaced only after the user agrees.
        var active = current with { State = LauncherState.ActivatedNotInstalled, LicenseId = Guid.NewGuid().ToString("D") };
        var asked = new List<(string, string)>();
        var declined = application.Apply(active, code, TestData.LicenseId.ToUpperInvariant(), (from, to) => { asked.Add((from, to)); return false; });
        Assert.Equal((TransferApplicationOutcome.Canceled, "TRN-700", active), (declined.Outcome, declined.Code, declined.Snapshot));
        Assert.Equal([(active.LicenseId!, TestData.LicenseId)], asked);
        Assert.Equal(calls, machineIds.Calls);

        var refused = application.Apply(current, code, TestData.LicenseId, (_, _) => true);
        Assert.Equal((TransferApplicationOutcome.Failed, "LIC-007"), (refused.Outcome, refused.Code));
    }

    [Fact]
    public async Task Transfer_request_posts_camel_case_and_throws_the_refusals_code()
    {
        string? posted = null;
        var handler = new StubHandler(request =>
        {
            posted = request.Content!.ReadAsStringAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("{\"code\":\"TRN-702\"}") };
        });
        var service = new TransferRequestService(new HttpClient(handler), new Uri("https://licence.example.test/transfers"));
        var command = new TransferRequestCommand(TestData.LicenseId, TestData.MachineId, "10.1.0", "key", "poll");

        var refusal = await Assert.ThrowsAsync<PackageDeploymentException>(() => service.RequestAsync(command, CancellationToken.None));
        Assert.Equal("TRN-702", refusal.Code);
        Assert.StartsWith($"{{\"licenseId\":\"{TestData.LicenseId}\",\"targetMachineId\":\"{TestData.MachineId}\"", posted);

        var unreadable = new TransferRequestService(new HttpClient(StubHandler.Answer(HttpStatusCode.OK, "{\"requestRef\":\"r1\"}")), new Uri("https://licence.example.test/transfers"));
        Assert.Equal("NET-002", (await Assert.ThrowsAsync<PackageDeploymentException>(() => unreadable.RequestAsync(command, CancellationToken.None))).Code);
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "", "did not authorize")]
    [InlineData(HttpStatusCode.OK, "not json", "invalid")]
    [InlineData(HttpStatusCode.OK, "{\"ok\":false,\"schemaVersion\":1,\"downloadUrl\":\"https://x.test/p.zip\",\"expiresAt\":\"2030-01-01T00:00:00Z\",\"manifestJson\":\"{}\"}", "incomplete")]
    public async Task Release_check_passes_on_a_refused_or_unreadable_authorization(HttpStatusCode status, string body, string message)
    {
        var licensePath = Path.Combine(TestData.TempDir(), "license-v1.json");
        File.WriteAllText(licensePath, TestData.LicenseJson());
        var client = new OnlinePackageAuthorizationClient(new HttpClient(StubHandler.Answer(status, body)), new Uri("https://licence.example.test/packages"), licensePath);
        var check = new CurrentReleaseCheck(client, new PackageManifestVerifier(TestData.ShippedKeys()), ZalraVioLicenseContract.ProductId, "10.1.0", TestData.TempDir());

        var refusal = await Assert.ThrowsAsync<PackageDeploymentException>(() => check.CheckAsync(TestData.MachineId, TestData.LicenseId, CancellationToken.None));
        Assert.Equal("NET-002", refusal.Code);
        Assert.Contains(message, refusal.Message);
    }

    [Fact]
    public void Installed_state_is_read_from_the_binaries_and_the_marker()
    {
        var root = TestData.TempDir();
        var marker = Path.Combine(root, "installed-version.json");
        InstallationKind Read() => ReleaseAvailability.ReadInstalled(root, marker, ZalraVioLicenseContract.ProductId).Kind;
        Assert.Equal(InstallationKind.NotInstalled, Read());
        Directory.CreateDirectory(Path.Combine(root, "TemplateSelector"));
        File.WriteAllText(Path.Combine(root, "TemplateSelector", "ZalraVio.TemplateSelector.exe"), "");
        Assert.Equal(InstallationKind.RepairRequired, Read());
        foreach (var damaged in new[] { "{", "{\"schemaVersion\":1,\"productId\":\"other\",\"version\":\"1.0.0\"}", "{\"schemaVersion\":1,\"productId\":\"zalravio-newgen-v10\",\"version\":\"1.0\"}", new string(' ', 4097) })
        {
            File.WriteAllText(marker, damaged);
            Assert.Equal(InstallationKind.RepairRequired, Read());
        }
        File.WriteAllText(marker, "{\"schemaVersion\":1,\"productId\":\"zalravio-newgen-v10\",\"version\":\"10.1.0\"}");
        Assert.Equal(new InstalledProduct(InstallationKind.Installed, "10.1.0"), ReleaseAvailability.ReadInstalled(root, marker, ZalraVioLicenseContract.ProductId));
    }

    [Theory]
    [InlineData((int)InstallationKind.NotInstalled, null, (int)ReleaseAction.Install, "ดาวน์โหลดและติดตั้ง 10.2.0", true)]
    [InlineData((int)InstallationKind.Installed, "10.1.0", (int)ReleaseAction.Update, "อัปเดตเป็น 10.2.0", true)]
    [InlineData((int)InstallationKind.Installed, "10.2.0", (int)ReleaseAction.Current, "เป็นเวอร์ชันล่าสุดแล้ว", false)]
    [InlineData((int)InstallationKind.Installed, "10.10.0", (int)ReleaseAction.DowngradeBlocked, "ไม่อนุญาตให้ติดตั้งรุ่นเก่าทับ", false)]
    [InlineData((int)InstallationKind.RepairRequired, null, (int)ReleaseAction.RepairRequired, "ต้องตรวจสอบการติดตั้ง", false)]
    public void Decide_compares_installed_and_available_versions(int kind, string? installed, int action, string button, bool canDownload)
    {
        var decision = ReleaseAvailability.Decide(new InstalledProduct((InstallationKind)kind, installed), "10.2.0");
        Assert.Equal(((ReleaseAction)action, button, canDownload), (decision.Action, decision.ButtonText, decision.CanDownload));
        Assert.Throws<InvalidDataException>(() => ReleaseAvailability.Decide(new InstalledProduct((InstallationKind)kind, installed), "10.2"));
    }
}
