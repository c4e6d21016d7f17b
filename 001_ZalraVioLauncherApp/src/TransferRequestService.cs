using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZalraVio.PackageDeployment;

namespace ZalraVio.Launcher.App;

internal sealed record TransferRequestCommand(
    string LicenseId,
    string TargetMachineId,
    string ClientVersion,
    string IdempotencyKey,
    string PollToken);

/// <summary>
/// ProposedActivationOrdinal and Instruction come from the server receipt and are carried through
/// unchanged.
/// </summary>
internal sealed record TransferRequestReceipt(
    string RequestRef,
    string State,
    int ProposedActivationOrdinal,
    string Instruction);

/// <summary>
/// Asks the licence server to move a licence to this machine; a refusal or an answer that can't be
/// read throws with the server's code.
/// </summary>
internal sealed class TransferRequestService(HttpClient httpClient, Uri endpoint)
{
    /// <summary>
    /// camelCase both ways; a receipt with a missing or null member is unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    public async Task<TransferRequestReceipt> RequestAsync(TransferRequestCommand command, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(endpoint, command, JsonOptions, cancellationToken).ConfigureAwait(false);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!response.IsSuccessStatusCode)
            {
                var code = JsonSerializer.Deserialize<OnlinePackageAuthorizationClient.ErrorBody>(responseText, JsonOptions)?.Code;
                throw new PackageDeploymentException(code ?? "NET-002", "Server refused the licence transfer request.");
            }
            return JsonSerializer.Deserialize<TransferRequestReceipt>(responseText, JsonOptions) ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new PackageDeploymentException("NET-002",
                response.IsSuccessStatusCode ? "Transfer request response is invalid." : "Server refused the licence transfer request.", exception);
        }
    }
}
