/*
 * Holds the license fields that the canonicalizer writes into its signing bytes. The record holds
 * what a caller supplies at check time: the expected product, the current machine and version, the
 * needed entitlement and the current UTC time.
 */
using System;
using System.Collections.Generic;

namespace ZalraVio.Licensing;

public sealed class LicensePayload
{
    public required string ProductId { get; init; }
    public required string LicenseId { get; init; }
    public required string MachineId { get; init; }
    public required string MachineIdVersion { get; init; }
    public required string LicenseType { get; init; }
    public required string Status { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset NotBefore { get; init; }
    /// <summary>
    /// This is the only optional field. When it is null, the signing bytes hold a JSON null for it.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    public required string MinimumProductVersion { get; init; }
    public required IReadOnlyList<string> Entitlements { get; init; }
}

public sealed record LicenseValidationContext(
    string ExpectedProductId,
    string CurrentMachineId,
    string CurrentProductVersion,
    string RequiredEntitlement,
    DateTimeOffset UtcNow);
