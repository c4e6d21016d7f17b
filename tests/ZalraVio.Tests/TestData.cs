using System.Buffers.Text;
using System.Text;
using ZalraVio.Launcher;
using ZalraVio.Licensing;

// Several tests set process-wide environment settings, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraVio.Tests;

internal static class TestData
{
    public const string MachineId = "RJ2-AAAA-BBBB-CCCC-DDDD-EEEE";
    public const string LicenseId = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    public static string TempDir()
    {
        var path = Path.Combine(Path.GetTempPath(), "zalravio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A well-formed licence document carrying a signature field of zeros: nothing signs it.
    /// </summary>
    public static string LicenseJson(int schemaVersion = 1, string algorithm = "ES256", string keyId = "zalravio-2026",
        string licenseId = LicenseId, string extra = "") =>
        $$"""{"schemaVersion":{{schemaVersion}},"algorithm":"{{algorithm}}","keyId":"{{keyId}}",{{extra}}"payload":{"productId":"zalravio-newgen-v10","licenseId":"{{licenseId}}","machineId":"{{MachineId}}","machineIdVersion":"RJ2","licenseType":"perpetual","status":"active","issuedAt":"2026-01-01T00:00:00+00:00","notBefore":"2026-01-01T00:00:00+00:00","expiresAt":null,"minimumProductVersion":"10.0.0","entitlements":["runtime.full"]},"signature":"{{Base64Url.EncodeToString(new byte[64])}}"}""";

    public static string ActivationCode(string json) => ActivationCodeDecoder.Prefix + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    public static ILicensePublicKeyRing ShippedKeys() =>
        PublicKeyBundleLoader.Load(Path.Combine(AppContext.BaseDirectory, "license-public-keys.json"));

    public static LicenseValidator Validator(ILicensePublicKeyRing? keys = null) =>
        new(new LicenseDocumentParser(), new LicenseSignatureVerifier(keys ?? ShippedKeys()), new MachineIdService());

    public static LicenseValidationContext Context() =>
        new(ZalraVioLicenseContract.ProductId, MachineId, "10.1.0", ZalraVioLicenseContract.FullRuntimeEntitlement, DateTimeOffset.UtcNow);
}

/// <summary>
/// Answers every request in the test itself, so nothing leaves the process.
/// </summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(respond(request));
    }

    public static StubHandler Answer(System.Net.HttpStatusCode status, string body = "") =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });
}
