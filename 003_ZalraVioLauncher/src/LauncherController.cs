/*
 * Runs the launcher's license workflow. It reads the machine ID and the stored license, validates
 * license JSON against this machine, the product, the required entitlement and the clock, and
 * turns each outcome into a LauncherSnapshot for the UI. Initialize caches the machine ID that
 * Validate and the snapshot builders depend on, so Activate and ActivateTransfer call Initialize
 * when it is missing. A license is written to the store only after it validates. Read and write
 * failures of the listed exception types become Error snapshots instead of exceptions.
 */
using ZalraVio.Licensing;

namespace ZalraVio.Launcher;

/// <summary>
/// Applied means the new license was written. AlreadyApplied means the same license ID was already
/// active. Snapshot holds either the new state or the state from before the attempt.
/// </summary>
public sealed record TransferActivationResult(
    bool Applied,
    bool AlreadyApplied,
    LauncherSnapshot Snapshot,
    string Code,
    string Message);

public sealed class LauncherController
{
    private readonly ILauncherMachineIdProvider _machineIdProvider;
    private readonly ILauncherLicenseStore _store;
    private readonly ActivationCodeDecoder _decoder;
    private readonly LicenseValidator _validator;
    private readonly ISystemClock _clock;
    private readonly string _productVersion;
    /// <summary>
    /// Stays null until Initialize reads it. Validate and Activated use it with the null-forgiving
    /// operator.
    /// </summary>
    private string? _machineId;

    public LauncherController(
        ILauncherMachineIdProvider machineIdProvider,
        ILauncherLicenseStore licenseStore,
        ActivationCodeDecoder activationCodeDecoder,
        LicenseValidator licenseValidator,
        ISystemClock clock,
        string currentProductVersion)
    {
        _machineIdProvider = machineIdProvider;
        _store = licenseStore;
        _decoder = activationCodeDecoder;
        _validator = licenseValidator;
        _clock = clock;
        _productVersion = currentProductVersion;
    }

    /// <summary>
    /// Supplies a fixed default product version when the caller gives none.
    /// </summary>
    public LauncherController(
        ILauncherMachineIdProvider machineIdProvider,
        ILauncherLicenseStore licenseStore,
        ActivationCodeDecoder activationCodeDecoder,
        LicenseValidator licenseValidator,
        ISystemClock clock)
        : this(machineIdProvider, licenseStore, activationCodeDecoder, licenseValidator, clock, "10.1.0") { }

    public LauncherSnapshot Initialize()
    {
        try
        {
            _machineId = _machineIdProvider.GetMachineId();
            var json = _store.Read();
            // An empty or whitespace result from the store counts as a missing license, not a
            // malformed one.
            if (string.IsNullOrWhiteSpace(json)) return ActivationRequired(LicenseStatus.MissingLicense, "ยังไม่ได้เปิดใช้งาน License");
            return FromValidation(Validate(json));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or PlatformNotSupportedException)
        {
            return Fatal("LIC-014", $"ไม่สามารถอ่านข้อมูลเครื่องหรือ License ได้: {exception.Message}");
        }
    }

    public LauncherSnapshot Activate(string activationCode)
    {
        // Without a machine ID nothing can be validated, so the code is ignored. The caller gets
        // Initialize's result and must submit the code again.
        if (string.IsNullOrWhiteSpace(_machineId)) return Initialize();
        if (!_decoder.TryDecode(activationCode, out var json, out var decodeError))
        {
            return ActivationRequired(LicenseStatus.InvalidDocument, decodeError);
        }
        var result = Validate(json);
        // A license that fails validation is never stored, so the existing file stays untouched.
        if (!result.IsValid) return FromValidation(result);
        try
        {
            _store.WriteAtomic(json);
            return Activated(result);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            return Fatal("LIC-004", $"ตรวจ License ผ่าน แต่บันทึกไม่สำเร็จ: {exception.Message}");
        }
    }

    public TransferActivationResult ActivateTransfer(string activationCode, string expectedLicenseId)
    {
        if (string.IsNullOrWhiteSpace(_machineId)) Initialize();
        // Captures the current state. Every failure path below returns this snapshot, so the UI
        // keeps showing the license that is still on disk.
        var previous = Initialize();
        if (!Guid.TryParse(expectedLicenseId, out var expected))
        {
            return FailedTransfer(previous, "TRN-701", "License ID ที่ต้องการย้ายไม่ถูกต้อง");
        }
        if (!_decoder.TryDecode(activationCode, out var json, out var decodeError))
        {
            return FailedTransfer(previous, "LIC-004", decodeError);
        }
        var result = Validate(json);
        if (!result.IsValid)
        {
            return FailedTransfer(previous, result.Code, ThaiMessage(result));
        }
        // Signed payload is the authority; an unsigned UI-selected ID can never redirect the file swap.
        if (!Guid.TryParse(result.LicenseId, out var actual) || actual != expected)
        {
            return FailedTransfer(previous, "TRN-701", "รหัสย้ายสิทธิ์ไม่ตรงกับ License ID ที่ระบุ");
        }
        // Submitting the transfer for the license already active here reports AlreadyApplied
        // without rewriting the file.
        if (previous.IsActivated && Guid.TryParse(previous.LicenseId, out var previousId) && previousId == expected)
        {
            return new TransferActivationResult(false, true, previous, "LIC-000", "เครื่องนี้ใช้ License ที่ย้ายมาอยู่แล้ว");
        }
        try
        {
            _store.WriteAtomic(json);
            var snapshot = Activated(result);
            return new TransferActivationResult(true, false, snapshot, "LIC-000", "บันทึก License ที่ย้ายมาเรียบร้อยแล้ว");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            // State is read again after a failed write, so the returned snapshot reflects what the
            // store holds now.
            return FailedTransfer(Initialize(), "LIC-004", $"ตรวจ License ผ่าน แต่บันทึกแทน License เดิมไม่ได้: {exception.Message}");
        }
    }

    /// <summary>
    /// Every validation uses the same product, required entitlement and current clock time. The
    /// machine ID must already be set by Initialize.
    /// </summary>
    private LicenseValidationResult Validate(string licenseJson) => _validator.Validate(
        licenseJson,
        new LicenseValidationContext("zalravio-newgen-v10", _machineId!, _productVersion, "runtime.full", _clock.UtcNow));

    private LauncherSnapshot FromValidation(LicenseValidationResult result) => result.IsValid
        ? Activated(result)
        : ActivationRequired(result.Status, ThaiMessage(result), result.LicenseId);

    private LauncherSnapshot Activated(LicenseValidationResult result) => new(
        LauncherState.ActivatedNotInstalled,
        _machineId!,
        result.Status,
        result.Code,
        "License ถูกต้องและตรงกับเครื่องนี้",
        result.LicenseId);

    /// <summary>
    /// Shows a dash when no machine ID has been read. Maps the status to its error code through
    /// LicenseErrorCodes.
    /// </summary>
    private LauncherSnapshot ActivationRequired(LicenseStatus status, string message, string? licenseId = null) => new(
        LauncherState.ActivationRequired,
        _machineId ?? "—",
        status,
        LicenseErrorCodes.For(status),
        message,
        licenseId);

    /// <summary>
    /// Fatal snapshots always report StorageError status and carry the caller's own code rather
    /// than a mapped one.
    /// </summary>
    private LauncherSnapshot Fatal(string code, string message) => new(LauncherState.Error, _machineId ?? "—", LicenseStatus.StorageError, code, message, null);

    private static TransferActivationResult FailedTransfer(LauncherSnapshot previous, string code, string message) => new(false, false, previous, code, message);

    /// <summary>
    /// Statuses not listed here, such as InvalidDocument, fall back to the generic invalid-code
    /// message.
    /// </summary>
    private static string ThaiMessage(LicenseValidationResult result) => result.Status switch
    {
        LicenseStatus.MachineMismatch => "License นี้เป็นของเครื่องอื่น",
        LicenseStatus.InvalidSignature => "ลายเซ็น License ไม่ถูกต้องหรือข้อมูลถูกแก้ไข",
        LicenseStatus.UnknownSigningKey => "ไม่รู้จัก Signing Key ของ License นี้",
        LicenseStatus.Suspended => "License ถูกระงับการใช้งาน",
        LicenseStatus.Revoked => "License ถูกยกเลิกแล้ว",
        LicenseStatus.Expired => "License หมดอายุแล้ว",
        LicenseStatus.NotYetValid => "License ยังไม่ถึงเวลาเริ่มใช้งาน",
        LicenseStatus.ProductMismatch => "License ไม่ตรงกับผลิตภัณฑ์ ZalraVio รุ่นนี้",
        LicenseStatus.MissingEntitlement => "License ไม่มีสิทธิ์เปิดใช้งานโปรแกรมหลัก",
        _ => "Activation Code หรือ License ไม่ถูกต้อง",
    };
}
