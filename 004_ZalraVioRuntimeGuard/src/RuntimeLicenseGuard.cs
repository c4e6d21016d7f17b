using System.Net.Http.Json;
using System.Text.Json;
using ZalraVio.Licensing;

namespace ZalraVio.RuntimeGuard;

/// <summary>
/// Validates the stored licence for this machine, then asks the licence server; every refusal is
/// a Denied decision with its code, and RUN-002 marks a connection failure or a time-out.
/// </summary>
public sealed class RuntimeLicenseGuard(
    IRuntimeLicenseReader licenseReader,
    IRuntimeMachineIdProvider machineIdProvider,
    LicenseValidator validator,
    IRuntimeClock clock,
    HttpClient httpClient)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public Task<RuntimeGuardDecision> AuthorizeStartupAsync(RuntimeGuardOptions options, CancellationToken cancellationToken) =>
        AuthorizeAsync(options, null, cancellationToken);

    public Task<RuntimeGuardDecision> AuthorizeActionAsync(RuntimeGuardOptions options, string actionId, CancellationToken cancellationToken) =>
        AuthorizeAsync(options, actionId, cancellationToken);

    private async Task<RuntimeGuardDecision> AuthorizeAsync(RuntimeGuardOptions options, string? actionId, CancellationToken cancellationToken)
    {
        string? machineId = null;
        string? licenseJson;
        try
        {
            machineId = machineIdProvider.GetMachineId();
            licenseJson = licenseReader.Read(options.LicensePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or PlatformNotSupportedException)
        {
            return RuntimeGuardDecision.Denied("LIC-014", "Machine identity or licence could not be read: " + exception.Message, machineId: machineId);
        }
        var result = validator.Validate(licenseJson, new LicenseValidationContext(
            options.ProductId, machineId, options.ProductVersion, options.RequiredEntitlement, clock.UtcNow));
        if (!result.IsValid)
        {
            return RuntimeGuardDecision.Denied(result.Code, result.Message, result.LicenseId, machineId);
        }
        try
        {
            var request = new RuntimeAuthorizationRequest(options.ProductId, options.ProductVersion, machineId,
                options.ApplicationId, licenseJson!, actionId);
            using var response = await httpClient.PostAsJsonAsync(options.AuthorizationEndpoint, request, JsonOptions, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            RuntimeAuthorizationResponse? answer = null;
            try
            {
                answer = JsonSerializer.Deserialize<RuntimeAuthorizationResponse>(text, JsonOptions);
            }
            catch (JsonException)
            {
                // An answer that is not JSON is a refusal without a code of its own.
            }
            if (!response.IsSuccessStatusCode || answer is not { IsAuthorized: true })
            {
                return RuntimeGuardDecision.Denied(answer?.Code ?? "RUN-001",
                    answer?.Message ?? "Licence server did not authorize this application.", result.LicenseId, machineId);
            }
            return new RuntimeGuardDecision(true, answer.Code, answer.Message, answer.LicenseId ?? result.LicenseId, machineId, answer.AuthorizedAt);
        }
        catch (Exception exception) when (exception is HttpRequestException ||
            exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return RuntimeGuardDecision.Denied("RUN-002", "Licence server could not be reached.", result.LicenseId, machineId);
        }
    }
}
