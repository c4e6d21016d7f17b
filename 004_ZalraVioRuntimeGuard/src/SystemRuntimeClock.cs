/*
 * Gives IRuntimeClock the system's current UTC time.
 */
namespace ZalraVio.RuntimeGuard;

public sealed class SystemRuntimeClock : IRuntimeClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
