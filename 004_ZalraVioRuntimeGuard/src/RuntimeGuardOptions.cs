/*
 * Holds the settings that the coordinator passes on to RuntimeLicenseGuard for each check.
 */
namespace ZalraVio.RuntimeGuard;

public sealed record RuntimeGuardOptions
{
    /// <summary>
    /// ProductId and RequiredEntitlement fall back to these defaults when the caller leaves them
    /// out.
    /// </summary>
    public RuntimeGuardOptions(string ApplicationId,string ProductVersion,string LicensePath,
        Uri AuthorizationEndpoint,string ProductId="zalravio-newgen-v10",string RequiredEntitlement="runtime.full")
    { this.ApplicationId=ApplicationId; this.ProductVersion=ProductVersion; this.LicensePath=LicensePath;
      this.AuthorizationEndpoint=AuthorizationEndpoint; this.ProductId=ProductId; this.RequiredEntitlement=RequiredEntitlement; }

    public string ApplicationId { get; init; }
    public string ProductVersion { get; init; }
    public string LicensePath { get; init; }
    public Uri AuthorizationEndpoint { get; init; }
    public string ProductId { get; init; }
    public string RequiredEntitlement { get; init; }
}
