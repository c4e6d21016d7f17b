using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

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
