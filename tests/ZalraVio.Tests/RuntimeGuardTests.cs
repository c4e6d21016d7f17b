using ZalraVio.RuntimeGuard;

namespace ZalraVio.Tests;

public class RuntimeGuardTests
{
    private static readonly RuntimeRevalidationTestOptions Periodic = RuntimeRevalidationTestOptions.Create(TimeSpan.FromMinutes(1), TimeSpan.Zero);

    private static RuntimeGuardOptions Options(string licensePath) =>
        new("zalravio.tests", "10.1.0", licensePath, new Uri("https://licence.example.test/runtime/authorize"));

    private static RuntimeLicenseGuard Guard(CountingReader reader) =>
        new(reader, new MachineIds(), TestData.Validator(), new SystemRuntimeClock(), new HttpClient(StubHandler.Answer(System.Net.HttpStatusCode.Forbidden)));

    [Fact]
    public async Task Without_a_licence_start_up_locks_and_no_check_runs_again()
    {
        var reader = new CountingReader();
        var guard = Guard(reader);
        var options = Options(Path.Combine(TestData.TempDir(), "license-v1.json"));
        var delay = new RecordingDelay();
        await using var coordinator = new RuntimeAccessCoordinator(guard, options, Periodic, new SystemRuntimeClock(), delay);
        var published = new List<RuntimeAccessSnapshot>();
        coordinator.StatusChanged += (_, snapshot) => published.Add(snapshot);

        var startup = await guard.AuthorizeStartupAsync(options, CancellationToken.None);
        coordinator.Start(startup);

        Assert.Equal((false, "LIC-001", TestData.MachineId), (startup.IsAuthorized, startup.Code, startup.MachineId));
        Assert.Equal((RuntimeAccessState.Locked, "LIC-001"), (published.Single().State, published.Single().Decision?.Code));
        Assert.False(await coordinator.AuthorizeActionAsync("export"));
        Assert.Equal(1, reader.Reads);
        Assert.Equal(0, delay.Calls);
    }

    [Fact]
    public async Task Guard_refuses_a_licence_file_with_the_validators_code()
    {
        var path = Path.Combine(TestData.TempDir(), "license-v1.json");
        File.WriteAllText(path, TestData.LicenseJson());
        var decision = await Guard(new CountingReader()).AuthorizeActionAsync(Options(path), "export", CancellationToken.None);
        Assert.Equal((false, "LIC-007", TestData.MachineId), (decision.IsAuthorized, decision.Code, decision.MachineId));

        File.WriteAllBytes(path, new byte[64 * 1024 + 1]);
        decision = await Guard(new CountingReader()).AuthorizeStartupAsync(Options(path), CancellationToken.None);
        Assert.Equal("LIC-014", decision.Code);
    }

    [Fact]
    public async Task Coordinator_starts_once_and_stops_once_keeping_the_last_decision()
    {
        var coordinator = new RuntimeAccessCoordinator(Guard(new CountingReader()), Options("license-v1.json"), Periodic, new SystemRuntimeClock());
        var states = new List<RuntimeAccessState>();
        coordinator.StatusChanged += (_, snapshot) => states.Add(coordinator.Snapshot.State);
        var denied = RuntimeGuardDecision.Denied("LIC-001", "License file was not found.");

        coordinator.Start(denied);
        Assert.Throws<InvalidOperationException>(() => coordinator.Start(denied));
        await coordinator.StopAsync();
        await coordinator.DisposeAsync();

        Assert.Equal([RuntimeAccessState.Locked, RuntimeAccessState.Stopped], states);
        Assert.Same(denied, coordinator.Snapshot.Decision);
    }

    [Fact]
    public void Test_options_keep_their_ranges_and_open_only_for_exactly_one()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => RuntimeRevalidationTestOptions.Create(TimeSpan.Zero, TimeSpan.Zero));
        Assert.Throws<ArgumentOutOfRangeException>(() => RuntimeRevalidationTestOptions.Create(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(-1)));
        string[] names = ["ZALRAVIO_ISOLATED_RUNTIME_GUARD_TEST", "ZALRAVIO_TEST_RUNTIME_INTERVAL_MS", "ZALRAVIO_TEST_RUNTIME_NETWORK_GRACE_MS"];
        RuntimeRevalidationTestOptions From(string open, string interval, string grace)
        {
            foreach (var (name, value) in names.Zip([open, interval, grace])) Environment.SetEnvironmentVariable(name, value);
            return RuntimeRevalidationTestOptions.FromIsolatedEnvironment();
        }
        try
        {
            Assert.Equal(new RuntimeRevalidationTestOptions(TimeSpan.FromMilliseconds(1500), TimeSpan.Zero), From("1", "1500", "0"));
            Assert.Throws<InvalidOperationException>(() => From("true", "1500", "0"));
            Assert.Throws<InvalidOperationException>(() => From("1", "0", "0"));
            Assert.Throws<InvalidOperationException>(() => From("1", "1500", "soon"));
            Assert.Throws<InvalidOperationException>(() => From("1", "1500", null!));
        }
        finally
        {
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public void Reader_gives_null_without_a_file_and_refuses_large_files_and_links()
    {
        var root = TestData.TempDir();
        var reader = new SecureRuntimeLicenseReader();
        Assert.Null(reader.Read(Path.Combine(root, "license-v1.json")));
        File.WriteAllBytes(Path.Combine(root, "license-v1.json"), new byte[64 * 1024 + 1]);
        Assert.Throws<InvalidDataException>(() => reader.Read(Path.Combine(root, "license-v1.json")));
        File.WriteAllText(Path.Combine(root, "target.json"), "{}");
        File.CreateSymbolicLink(Path.Combine(root, "link.json"), Path.Combine(root, "target.json"));
        Assert.Throws<InvalidDataException>(() => reader.Read(Path.Combine(root, "link.json")));
    }

    private sealed class CountingReader : IRuntimeLicenseReader
    {
        private readonly SecureRuntimeLicenseReader _reader = new();
        public int Reads { get; private set; }
        public string? Read(string path)
        {
            Reads++;
            return _reader.Read(path);
        }
    }

    private sealed class MachineIds : IRuntimeMachineIdProvider
    {
        public string GetMachineId() => TestData.MachineId;
    }

    private sealed class RecordingDelay : IRuntimeDelay
    {
        public int Calls { get; private set; }
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.Delay(delay, cancellationToken);
        }
    }
}
