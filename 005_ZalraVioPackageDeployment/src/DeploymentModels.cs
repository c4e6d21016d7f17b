namespace ZalraVio.PackageDeployment;

public enum DeploymentStage
{
    Authorizing,
    Downloading,
    Verifying,
    Extracting,
    Installing,
    RollingBack,
    Completed
}

public static class PackageContract
{
    public const int SchemaVersion = 1;
    public const string Algorithm = "ES256";
    public const string FullPackageType = "full";
    public const string FullInstallerFileName = "ZalraVioFullSetup.exe";
    /// <summary>
    /// 4 GiB, 4 × 1024³ bytes.
    /// </summary>
    public const long MaximumArchiveBytes = 4_294_967_296;
    /// <summary>
    /// 8 GiB, twice the archive limit.
    /// </summary>
    public const long MaximumExpandedBytes = 8_589_934_592;
    public const int MaximumFiles = 10_000;
}
