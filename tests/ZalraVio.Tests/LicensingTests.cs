using System.Text;
using ZalraVio.Licensing;

namespace ZalraVio.Tests;

public class LicensingTests
{
    [Fact]
    public void Validator_runs_its_checks_in_order_up_to_the_signature()
    {
        var validator = TestData.Validator();
        var context = TestData.Context();
        Assert.Equal("LIC-001", validator.Validate("  ", context).Code);
        Assert.Equal("LIC-004", validator.Validate("{\"schemaVersion\":1}", context).Code);
        Assert.Equal("LIC-005", validator.Validate(TestData.LicenseJson(schemaVersion: 2), context).Code);
        Assert.Equal("LIC-006", validator.Validate(TestData.LicenseJson(algorithm: "RS256"), context).Code);
        Assert.Equal("LIC-007", validator.Validate(TestData.LicenseJson(), context).Code);
        // A ring entry that is no real key fails the signature check.
        var notAKey = new InMemoryLicensePublicKeyRing(new Dictionary<string, string> { ["zalravio-2026"] = Convert.ToBase64String(new byte[91]) });
        var result = TestData.Validator(notAKey).Validate(TestData.LicenseJson(), context);
        Assert.Equal((LicenseStatus.InvalidSignature, "LIC-003"), (result.Status, result.Code));
    }

    [Theory]
    [InlineData("{\"schemaVersion\":1,\"schemaVersion\":1}", "Duplicate JSON property")]
    [InlineData("unknown", "Invalid license document")]
    [InlineData("braces", "canonical UUID")]
    [InlineData("large", "too large")]
    public void Parser_refuses_duplicate_and_unknown_properties_odd_ids_and_large_documents(string json, string error)
    {
        json = json switch
        {
            "unknown" => TestData.LicenseJson(extra: "\"comment\":\"x\","),
            "braces" => TestData.LicenseJson(licenseId: "{" + TestData.LicenseId + "}"),
            "large" => TestData.LicenseJson(extra: $"\"pad\":\"{new string('x', ZalraVioLicenseContract.MaximumDocumentBytes)}\","),
            _ => json
        };
        Assert.False(new LicenseDocumentParser().TryParse(json, out var envelope, out var message));
        Assert.Null(envelope);
        Assert.Contains(error, message);
    }

    [Fact]
    public void Machine_id_ignores_order_and_placeholders_and_needs_two_components()
    {
        var service = new MachineIdService();
        var id = service.Create(new Components(new() { ["machine-guid"] = "abc", ["baseboard"] = "Board 1" }));
        var same = service.Create(new Components(new() { ["BASEBOARD"] = " board  1 ", ["serial"] = "To Be Filled By O.E.M.", ["machine guid"] = "ABC" }));
        Assert.Equal(id, same);
        Assert.True(service.IsValidFormat(id));
        Assert.False(service.IsValidFormat("RJ2-IIII-AAAA-AAAA-AAAA-AAAA"));
        Assert.Throws<InvalidOperationException>(() => service.Create(new Components(new() { ["machine-guid"] = "abc", ["baseboard"] = "NONE" })));
    }

    [Fact]
    public void Canonical_bytes_ignore_entitlement_order_and_offset()
    {
        static LicensePayload Payload(DateTimeOffset issued, params string[] entitlements) => new()
        {
            ProductId = "p", LicenseId = TestData.LicenseId, MachineId = TestData.MachineId, MachineIdVersion = "RJ2",
            LicenseType = "perpetual", Status = "active", IssuedAt = issued, NotBefore = issued,
            MinimumProductVersion = "10.0.0", Entitlements = entitlements
        };
        var utc = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var first = LicenseCanonicalizer.GetCanonicalText(Payload(utc, "b", "a"));
        Assert.Equal(first, LicenseCanonicalizer.GetCanonicalText(Payload(utc.ToOffset(TimeSpan.FromHours(7)), "a", "b")));
        Assert.Contains("\"issuedAt\":\"2026-01-01T00:00:00+00:00\"", first);
        Assert.Contains("\"expiresAt\":null,\"minimumProductVersion\":\"10.0.0\",\"entitlements\":[\"a\",\"b\"]", first);
    }

    private sealed class Components(Dictionary<string, string> values) : IMachineFingerprintSource
    {
        public IReadOnlyDictionary<string, string> ReadComponents() => values;
    }
}
