/*
 * Decides whether new protected work may start, based on license decisions from
 * RuntimeLicenseGuard. Start takes the startup decision and, if it is authorized, launches a loop
 * that waits PeriodicInterval and then re-checks through the guard. AuthorizeActionAsync re-checks
 * before each protected action, and both kinds of check take turns through one semaphore. Every
 * state change passes through Publish, which swaps the shared snapshot under a lock and raises
 * StatusChanged. A RUN-002 failure inside NetworkFailureGrace of the last authorization gives
 * NetworkGrace rather than Locked.
 */
namespace ZalraVio.RuntimeGuard;

public sealed record RuntimeRevalidationTestOptions
{
    public RuntimeRevalidationTestOptions(TimeSpan PeriodicInterval, TimeSpan NetworkFailureGrace) { this.PeriodicInterval=PeriodicInterval; this.NetworkFailureGrace=NetworkFailureGrace; }
    public TimeSpan PeriodicInterval { get; init; }
    public TimeSpan NetworkFailureGrace { get; init; }

    public static RuntimeRevalidationTestOptions Create(TimeSpan periodicInterval, TimeSpan networkFailureGrace)
    {
        // The interval must be positive because the loop waits this long between checks. Grace may
        // be zero, which grants grace only when no clock time has passed since the last
        // authorization.
        if (periodicInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(periodicInterval));
        if (networkFailureGrace < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(networkFailureGrace));
        return new(periodicInterval, networkFailureGrace);
    }

    public static RuntimeRevalidationTestOptions FromIsolatedEnvironment()
    {
        // The variable must be exactly "1" under ordinal comparison, so any other value or a
        // missing variable throws.
        if (!string.Equals(Environment.GetEnvironmentVariable("ZALRAVIO_ISOLATED_RUNTIME_GUARD_TEST"), "1", StringComparison.Ordinal))
            throw new InvalidOperationException("Periodic Runtime Guard settings are available only in the isolated test environment.");
        return Create(ParseMilliseconds("ZALRAVIO_TEST_RUNTIME_INTERVAL_MS"),
            ParseMilliseconds("ZALRAVIO_TEST_RUNTIME_NETWORK_GRACE_MS", allowZero:true));
    }

    private static TimeSpan ParseMilliseconds(string name, bool allowZero=false)
    {
        // A value of "250" gives 250 ms. A missing or non-numeric value throws, as does a negative
        // one. Zero throws unless allowZero is set, which only the grace setting uses.
        if (!int.TryParse(Environment.GetEnvironmentVariable(name), out var value) || value < 0 || (!allowZero && value==0))
            throw new InvalidOperationException("Missing or invalid isolated setting: "+name);
        return TimeSpan.FromMilliseconds(value);
    }
}

public sealed record RuntimeAccessSnapshot
{
    public RuntimeAccessSnapshot(RuntimeAccessState State,bool CanStartProtectedAction,string ThaiStatus,
        RuntimeGuardDecision? Decision,DateTimeOffset ChangedAt)
    { this.State=State; this.CanStartProtectedAction=CanStartProtectedAction; this.ThaiStatus=ThaiStatus; this.Decision=Decision; this.ChangedAt=ChangedAt; }

    public RuntimeAccessState State { get; init; }
    /// <summary>
    /// This is true only in snapshots built by Authorized. The Checking, NetworkGrace, Locked and
    /// Stopped snapshots all set it false.
    /// </summary>
    public bool CanStartProtectedAction { get; init; }
    public string ThaiStatus { get; init; }
    public RuntimeGuardDecision? Decision { get; init; }
    public DateTimeOffset ChangedAt { get; init; }
}

/// <summary>
/// The periodic loop waits through this interface, so the wait between checks can be replaced by
/// another implementation.
/// </summary>
public interface IRuntimeDelay
{
    Task DelayAsync(TimeSpan delay,CancellationToken cancellationToken);
}

public sealed class SystemRuntimeDelay : IRuntimeDelay
{
    public Task DelayAsync(TimeSpan delay,CancellationToken cancellationToken)=>Task.Delay(delay,cancellationToken);
}

public sealed class RuntimeAccessCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Allows one guard call at a time, so periodic checks and action checks cannot overlap.
    /// </summary>
    private readonly SemaphoreSlim _checkGate=new(1,1);
    /// <summary>
    /// Guards _lifetime, _periodicLoop, _snapshot and the read of the StatusChanged handler.
    /// </summary>
    private readonly object _stateGate=new();
    private readonly RuntimeLicenseGuard _guard;
    private readonly RuntimeGuardOptions _guardOptions;
    private readonly RuntimeRevalidationTestOptions _testOptions;
    private readonly IRuntimeClock _clock;
    private readonly IRuntimeDelay _delay;
    private CancellationTokenSource? _lifetime;
    private Task? _periodicLoop;
    /// <summary>
    /// The grace window in ApplyDecision is measured from this time.
    /// </summary>
    private DateTimeOffset _lastAuthorizedAt;
    private RuntimeAccessSnapshot _snapshot;

    public RuntimeAccessCoordinator(RuntimeLicenseGuard guard,RuntimeGuardOptions guardOptions,
        RuntimeRevalidationTestOptions testOptions,IRuntimeClock clock,IRuntimeDelay? delay=null)
    { _guard=guard??throw new ArgumentNullException(nameof(guard)); _guardOptions=guardOptions??throw new ArgumentNullException(nameof(guardOptions));
      _testOptions=testOptions??throw new ArgumentNullException(nameof(testOptions)); _clock=clock??throw new ArgumentNullException(nameof(clock)); _delay=delay??new SystemRuntimeDelay();
      _snapshot=new RuntimeAccessSnapshot(RuntimeAccessState.Stopped,false,"ระบบตรวจสอบสิทธิ์ยังไม่เริ่มทำงาน",null,_clock.UtcNow); }

    public event EventHandler<RuntimeAccessSnapshot>? StatusChanged;
    public RuntimeAccessSnapshot Snapshot { get { lock(_stateGate) return _snapshot; } }

    public void Start(RuntimeGuardDecision startupDecision,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(startupDecision);
        lock(_stateGate)
        {
            // StopAsync clears _lifetime, so Start can run again after a stop but not twice in a
            // row.
            if(_lifetime!=null) throw new InvalidOperationException("Runtime access coordinator has already started.");
            _lifetime=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }

        // An unauthorized startup publishes Locked and starts no loop. Later checks then return
        // false without calling the guard.
        if(!startupDecision.IsAuthorized) { Publish(Locked(startupDecision)); return; }
        // The server's authorization time is used when present; otherwise the local clock is used.
        _lastAuthorizedAt=startupDecision.ServerAuthorizedAt ?? _clock.UtcNow;
        Publish(Authorized(startupDecision));
        _periodicLoop=RunPeriodicLoopAsync(_lifetime!.Token);
    }

    public async Task<bool> AuthorizeActionAsync(string actionId,CancellationToken cancellationToken=default)
    {
        // This fast exit avoids waiting on the semaphore. The test repeats after the wait because
        // another check may have locked or stopped access in the meantime.
        if(Snapshot.State is RuntimeAccessState.Locked or RuntimeAccessState.Stopped) return false;
        await _checkGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if(Snapshot.State is RuntimeAccessState.Locked or RuntimeAccessState.Stopped) return false;
            // Publishing Checking makes CanStartProtectedAction false while the guard call is
            // running.
            Publish(Checking("กำลังตรวจสอบสิทธิ์ก่อนเริ่มงาน…"));
            var decision=await _guard.AuthorizeActionAsync(_guardOptions,actionId,cancellationToken).ConfigureAwait(false);
            ApplyDecision(decision,isProtectedAction:true);
            // A grace result still returns false, because only an authorized decision lets the
            // action start.
            return decision.IsAuthorized;
        }
        finally { _checkGate.Release(); }
    }

    public async Task<RuntimeAccessSnapshot> RevalidatePeriodicAsync(CancellationToken cancellationToken=default)
    {
        if(Snapshot.State is RuntimeAccessState.Locked or RuntimeAccessState.Stopped) return Snapshot;
        await _checkGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if(Snapshot.State is RuntimeAccessState.Locked or RuntimeAccessState.Stopped) return Snapshot;
            Publish(Checking("กำลังตรวจสอบสิทธิ์การใช้งาน…"));
            // The periodic check uses the guard's startup authorization rather than a per-action
            // check.
            var decision=await _guard.AuthorizeStartupAsync(_guardOptions,cancellationToken).ConfigureAwait(false);
            ApplyDecision(decision,isProtectedAction:false);
            return Snapshot;
        }
        finally { _checkGate.Release(); }
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? lifetime; Task? loop;
        // Taking the fields out under the lock means only one concurrent StopAsync call goes on to
        // cancel and dispose.
        lock(_stateGate) { lifetime=_lifetime; loop=_periodicLoop; _lifetime=null; _periodicLoop=null; }
        if(lifetime==null) return;
        lifetime.Cancel();
        // A cancellation exception is swallowed only when this lifetime caused it.
        if(loop!=null) { try { await loop.ConfigureAwait(false); } catch(OperationCanceledException) when(lifetime.IsCancellationRequested) { } }
        lifetime.Dispose();
        // The last decision is kept in the Stopped snapshot.
        Publish(new RuntimeAccessSnapshot(RuntimeAccessState.Stopped,false,"หยุดตรวจสอบสิทธิ์แล้ว ข้อมูลในหน้าต่างยังคงอยู่",Snapshot.Decision,_clock.UtcNow));
    }

    private async Task RunPeriodicLoopAsync(CancellationToken cancellationToken)
    {
        while(!cancellationToken.IsCancellationRequested)
        {
            await _delay.DelayAsync(_testOptions.PeriodicInterval,cancellationToken).ConfigureAwait(false);
            await RevalidatePeriodicAsync(cancellationToken).ConfigureAwait(false);
            // Locked ends the loop. NetworkGrace keeps it running, so a later success can restore
            // Authorized.
            if(Snapshot.State==RuntimeAccessState.Locked) return;
        }
    }

    private void ApplyDecision(RuntimeGuardDecision decision,bool isProtectedAction)
    {
        if (decision.IsAuthorized)
        {
            _lastAuthorizedAt=decision.ServerAuthorizedAt ?? _clock.UtcNow;
            Publish(Authorized(decision)); return;
        }
        // With 30 s of grace, authorization at time T and a RUN-002 result at T+20 s, 20 s is at
        // most 30 s, so the result is NetworkGrace. The same result at T+40 s gives Locked.
        if(decision.Code=="RUN-002" && _clock.UtcNow-_lastAuthorizedAt<=_testOptions.NetworkFailureGrace)
        {
            Publish(new RuntimeAccessSnapshot(RuntimeAccessState.NetworkGrace,false,
                isProtectedAction ? "เครือข่ายไม่พร้อม จึงยังไม่เริ่มงานใหม่ ข้อมูลที่เปิดอยู่ยังคงอยู่" : "ตรวจสอบสิทธิ์ไม่ได้ชั่วคราว ปิดการเริ่มงานใหม่ไว้ก่อน ข้อมูลที่เปิดอยู่ยังคงอยู่",
                decision,_clock.UtcNow));
            return;
        }
        Publish(Locked(decision));
    }

    private RuntimeAccessSnapshot Authorized(RuntimeGuardDecision decision)
        => new(RuntimeAccessState.Authorized,true,"ตรวจสอบสิทธิ์แล้ว พร้อมเริ่มงาน",decision,_clock.UtcNow);
    private RuntimeAccessSnapshot Checking(string message)
        => new(RuntimeAccessState.Checking,false,message,Snapshot.Decision,_clock.UtcNow);
    private RuntimeAccessSnapshot Locked(RuntimeGuardDecision decision)
        => new(RuntimeAccessState.Locked,false,$"สิทธิ์ใช้งานถูกระงับ จึงปิดการเริ่มงานใหม่ ข้อมูลที่เปิดอยู่ยังคงอยู่ (รหัส {decision.Code})",decision,_clock.UtcNow);

    private void Publish(RuntimeAccessSnapshot next)
    {
        // The handler is called after the lock is released, so subscribers never run while holding
        // _stateGate.
        EventHandler<RuntimeAccessSnapshot>? handler; lock(_stateGate) { _snapshot=next; handler=StatusChanged; }
        handler?.Invoke(this,next);
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first lets the loop finish its current check before the semaphore is disposed.
        await StopAsync().ConfigureAwait(false);
        _checkGate.Dispose();
    }
}
