/*
 * Applies a licence transfer activation code on this machine. Apply first checks the expected
 * licence id, asks for confirmation through the supplied callback only when a different licence is
 * already active, then hands the work to the controller and turns its result into one of four
 * outcomes with the snapshot to show.
 */
using ZalraVio.Launcher;

namespace ZalraVio.Launcher.App;

internal sealed record TransferApplicationResult(
    TransferApplicationOutcome Outcome,
    LauncherSnapshot Snapshot,
    string Code,
    string? Message);

internal sealed class TransferLicenseApplication
{
    private readonly LauncherController controller;

    public TransferLicenseApplication(LauncherController controller)
    {
        this.controller = controller;
    }

    public TransferApplicationResult Apply(
        LauncherSnapshot current,
        string activationCode,
        string expectedLicenseId,
        Func<string, string, bool> confirmReplacement)
    {
        // An unparseable expected id fails with TRN-701 before the controller is called, returning
        // the current snapshot unchanged.
        if (!Guid.TryParse(expectedLicenseId, out var parsedExpected))
        {
            return new TransferApplicationResult(
                TransferApplicationOutcome.Failed,
                current,
                "TRN-701",
                "License ID ที่ต้องการย้ายไม่ถูกต้อง");
        }
        // Ids are compared as Guid values, so the same id written with braces or in another letter
        // case is not treated as a replacement; an active licence whose id does not parse is
        // replaced without asking.
        var replacing = current.IsActivated &&
            Guid.TryParse(current.LicenseId, out var currentLicenseId) &&
            currentLicenseId != parsedExpected;
        // The callback receives the current id as stored and the expected id in hyphenated "D"
        // form; returning false cancels with TRN-700.
        if (replacing && !confirmReplacement(current.LicenseId!, parsedExpected.ToString("D")))
        {
            return new TransferApplicationResult(
                TransferApplicationOutcome.Canceled,
                current,
                "TRN-700",
                "ยกเลิกการแทน License เดิม เครื่องยังใช้ License เดิมอยู่");
        }
        var result = controller.ActivateTransfer(activationCode, parsedExpected.ToString("D"));
        // Applied is checked before AlreadyApplied, so a result with both flags counts as Applied;
        // code and message come straight from the controller.
        return new TransferApplicationResult(
            result.Applied ? TransferApplicationOutcome.Applied :
                result.AlreadyApplied ? TransferApplicationOutcome.AlreadyApplied :
                TransferApplicationOutcome.Failed,
            result.Snapshot,
            result.Code,
            result.Message);
    }
}

internal enum TransferApplicationOutcome
{
    Applied,
    AlreadyApplied,
    Canceled,
    Failed
}
