/*
 * Defines the records and interfaces for runtime license checks. A request carries the product,
 * version, machine, application and license text. A response or decision comes back with a code
 * and message. Clock, license-reader and machine-id interfaces let time, file reading and machine
 * identity be replaced.
 */
namespace ZalraVio.RuntimeGuard;

public sealed record RuntimeGuardDecision(bool IsAuthorized, string Code, string Message, string? LicenseId = null, string? MachineId = null, DateTimeOffset? ServerAuthorizedAt = null)
{
    /// <summary>
    /// Always yields IsAuthorized false and leaves ServerAuthorizedAt null, keeping any license or
    /// machine id for reporting.
    /// </summary>
    public static RuntimeGuardDecision Denied(string code, string message, string? licenseId = null, string? machineId = null) => new(false, code, message, licenseId, machineId);
}

public sealed record RuntimeAuthorizationRequest(string ProductId, string CurrentVersion, string MachineId, string ApplicationId, string LicenseDocument, string? ActionId = null);

public sealed record RuntimeAuthorizationResponse(bool IsAuthorized, string Code, string Message, string? LicenseId = null, DateTimeOffset? AuthorizedAt = null);

public enum RuntimeAccessState
{
    Stopped,
    Checking,
    Authorized,
    NetworkGrace,
    Locked
}

public interface IRuntimeClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>
/// Returns null when there is no licence file.
/// </summary>
public interface IRuntimeLicenseReader
{
    string? Read(string path);
}

public interface IRuntimeMachineIdProvider
{
    string GetMachineId();
}
