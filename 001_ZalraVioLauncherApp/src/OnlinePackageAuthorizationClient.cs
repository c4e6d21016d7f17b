/*
 * Exchanges the locally stored licence token for a package download grant. One JSON POST carries
 * the token with the product, version and machine ids, and the reply becomes an
 * AuthorizedPackageGrant. Every refusal or unreadable reply surfaces as
 * PackageDeploymentException, with the server's own code when it sends one and NET-002 otherwise.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZalraVio.PackageDeployment;

namespace ZalraVio.Launcher.App;

internal sealed class OnlinePackageAuthorizationClient : IPackageAuthorizationClient
{
    /// <summary>
    /// Names are written in camelCase, and because case-insensitive matching is off, replies are
    /// matched only on exact camelCase names, so a member sent as "Ok" rather than "ok" is not
    /// picked up.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly HttpClient httpClient;
    private readonly Uri endpoint;
    private readonly string licensePath;

    public OnlinePackageAuthorizationClient(HttpClient httpClient, Uri endpoint, string licensePath)
    {
        this.httpClient = httpClient;
        this.endpoint = endpoint;
        this.licensePath = licensePath;
    }

    public async Task<AuthorizedPackageGrant> AuthorizeAsync(PackageAuthorizationRequest request, CancellationToken cancellationToken)
    {
        // The token file is read on every call, so a replaced licence is used on the next request;
        // read errors are not caught here and reach the caller unchanged.
        var licenseToken = File.ReadAllText(licensePath);
        var payload = new
        {
            schemaVersion = 1,
            productId = request.ProductId,
            currentVersion = request.CurrentVersion,
            machineId = request.MachineId,
            licenseToken
        };
        using var response = await httpClient
            .PostAsJsonAsync(endpoint, payload, JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A JSON error body with a code member replaces this default; a body of JSON null, or
            // one without code, keeps NET-002.
            var code = "NET-002";
            try
            {
                code = JsonSerializer.Deserialize<ErrorBody>(responseText, JsonOptions)?.Code ?? code;
            }
            catch (JsonException)
            {
                // Non-JSON error body; keep the default code.
            }
            throw new PackageDeploymentException(code, "Server did not authorize this package download.");
        }

        AuthorizationBody body;
        try
        {
            // Every member of AuthorizationBody is required, so a reply missing any of them throws
            // JsonException; a literal null body is turned into one as well, and both end as the
            // invalid-response error.
            body = JsonSerializer.Deserialize<AuthorizationBody>(responseText, JsonOptions)
                ?? throw new JsonException();
        }
        catch (JsonException ex)
        {
            throw new PackageDeploymentException("NET-002", "Authorization response is invalid.", ex);
        }

        // A grant is built only when ok is true, downloadUrl is an absolute URI and manifestJson
        // is not blank; a relative value such as "/files/pkg.zip" fails the second test.
        if (!body.Ok
            || !Uri.TryCreate(body.DownloadUrl, UriKind.Absolute, out var parsed)
            || string.IsNullOrWhiteSpace(body.ManifestJson))
        {
            throw new PackageDeploymentException("NET-002", "Authorization response is incomplete.");
        }

        return new AuthorizedPackageGrant(parsed, body.ExpiresAt, body.ManifestJson);
    }

    private sealed class AuthorizationBody
    {
        public required bool Ok { get; init; }
        public required int SchemaVersion { get; init; }
        public required string DownloadUrl { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }
        public required string ManifestJson { get; init; }
    }

    /// <summary>
    /// Internal so the transfer request service can read the same error shape.
    /// </summary>
    internal sealed class ErrorBody
    {
        public string? Code { get; init; }
    }
}
