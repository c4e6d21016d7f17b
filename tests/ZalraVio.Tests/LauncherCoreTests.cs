using System.Text;
using System.Text.Json;
using ZalraVio.Launcher;
using ZalraVio.Launcher.App;
using ZalraVio.Licensing;

namespace ZalraVio.Tests;

public class LauncherCoreTests
{
    private static LauncherController Controller(string licensePath) => new(
        new IsolatedMachineIdProvider(TestData.MachineId), new LicenseFileStore(licensePath), new ActivationCodeDecoder(),
        TestData.Validator(), new SystemClock());

    [Fact]
    public void Status_reports_missing_refused_and_unreadable_licences()
    {
        var path = Path.Combine(TestData.TempDir(), "license-v1.json");
        var snapshot = Controller(path).Initialize();
        Assert.Equal((LauncherState.ActivationRequired, "LIC-001"), (snapshot.State, snapshot.ErrorCode));

        File.WriteAllText(path, TestData.LicenseJson());
        snapshot = Controller(path).Initialize();
        Assert.Equal((LauncherState.ActivationRequired, "LIC-007", "ไม่รู้จัก Signing Key ของ License นี้"), (snapshot.State, snapshot.ErrorCode, snapshot.Message));

        File.WriteAllText(path, new string(' ', 64 * 1024 + 1));
        snapshot = Controller(path).Initialize();
        Assert.Equal((LauncherState.Error, LicenseStatus.StorageError), (snapshot.State, snapshot.LicenseStatus));
        Assert.False(snapshot.CanActivate);
    }

    [Fact]
    public void Activation_stores_nothing_that_the_validator_refuses()
    {
        var path = Path.Combine(TestData.TempDir(), "license-v1.json");
        File.WriteAllText(path, "previous");
        var controller = Controller(path);
        controller.Initialize();
        Assert.Equal("กรุณากรอก Activation Code", controller.Activate(" ").Message);
        Assert.Equal("LIC-004", controller.Activate("RJLIC2.e30").ErrorCode);
        Assert.Equal("LIC-004", controller.Activate("RJLIC1.!!!!").ErrorCode);
        var refused = controller.Activate(TestData.ActivationCode(TestData.LicenseJson()));
        Assert.Equal((LauncherState.ActivationRequired, "LIC-007"), (refused.State, refused.ErrorCode));
        Assert.Equal("previous", File.ReadAllText(path));
    }

    [Fact]
    public void Transfer_activation_keeps_the_previous_snapshot_on_every_refusal()
    {
        var controller = Controller(Path.Combine(TestData.TempDir(), "license-v1.json"));
        var before = controller.Initialize();
        var code = TestData.ActivationCode(TestData.LicenseJson());
        Assert.Equal("TRN-701", controller.ActivateTransfer(code, "not-a-guid").Code);
        Assert.Equal("LIC-004", controller.ActivateTransfer("RJLIC1.!!!!", TestData.LicenseId).Code);
        var refused = controller.ActivateTransfer(code, TestData.LicenseId);
        Assert.Equal((false, "LIC-007", before), (refused.Applied, refused.Code, refused.Snapshot));
    }

    [Theory]
    [InlineData("RJLIC1.e30", true)]
    [InlineData("RJLIC1.e30aa", false)]
    [InlineData("RJLIC1.__8", false)]
    public void Decoder_maps_url_safe_base64_and_refuses_bad_lengths_and_utf8(string code, bool decodes)
    {
        Assert.Equal(decodes, new ActivationCodeDecoder().TryDecode(code, out var json, out var error));
        Assert.Equal(decodes ? "{}" : "", json);
        Assert.Equal(decodes ? "" : "รูปแบบ Activation Code ไม่ถูกต้อง", error);
    }

    [Fact]
    public void Decoder_refuses_an_oversized_code_before_decoding()
    {
        Assert.False(new ActivationCodeDecoder().TryDecode("RJLIC1." + new string('A', 96 * 1024), out _, out _));
    }

    [Fact]
    public void Key_bundle_refuses_duplicate_keys_other_algorithms_and_unknown_properties()
    {
        var path = Path.Combine(TestData.TempDir(), "keys.json");
        string Key(string id, string algorithm) => $$"""{"keyId":"{{id}}","algorithm":"{{algorithm}}","subjectPublicKeyInfo":"AAAA"}""";
        void Load(string keys, string extra = "")
        {
            File.WriteAllText(path, $$"""{"schemaVersion":1,{{extra}}"keys":[{{keys}}]}""");
            PublicKeyBundleLoader.Load(path);
        }
        Load(Key("a", "ES256"));
        Assert.Throws<InvalidDataException>(() => Load(Key("a", "ES256") + "," + Key("a", "ES256")));
        Assert.Throws<InvalidDataException>(() => Load(Key("a", "RS256")));
        Assert.Throws<InvalidDataException>(() => Load(Key("a", "ES256"), "\"keys\":[],"));
        Assert.Throws<JsonException>(() => Load(Key("a", "ES256"), "\"comment\":1,"));
    }

    [Fact]
    public void File_store_writes_atomically_and_refuses_large_files_and_links()
    {
        var root = TestData.TempDir();
        var store = new LicenseFileStore(Path.Combine(root, "Licensing", "license-v1.json"));
        store.WriteAtomic("{\"a\":1}");
        Assert.Equal("{\"a\":1}", store.Read());
        Assert.Single(Directory.GetFiles(Path.Combine(root, "Licensing")));

        File.WriteAllBytes(Path.Combine(root, "Licensing", "license-v1.json"), new byte[64 * 1024 + 1]);
        Assert.Throws<InvalidDataException>(() => store.Read());

        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "Licensing"));
        var linked = new LicenseFileStore(Path.Combine(root, "link", "license-v1.json"));
        Assert.Throws<InvalidDataException>(() => linked.Read());
        Assert.Throws<InvalidDataException>(() => linked.WriteAtomic("{}"));
    }
}
