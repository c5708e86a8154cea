/*
 * Test doubles: a unique settings folder for each test, and a time provider whose clock the test
 * sets by hand.
 */
using Talrelix.Core.Abstractions;

namespace Talrelix.Infrastructure.Tests;

/// <summary>A per-test settings folder under the temporary directory, removed on dispose.</summary>
internal sealed class TemporaryAppPaths : IAppPaths, IDisposable
{
    public string SettingsDirectory { get; } =
        Path.Combine(Path.GetTempPath(), "talrelix-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(SettingsDirectory))
        {
            Directory.Delete(SettingsDirectory, recursive: true);
        }
    }
}

internal sealed class ManualTimeProvider(DateTimeOffset utcNow) : TimeProvider
{
    /// <summary>
    /// Settable so a test can move time forward; GetUtcNow returns whatever value was assigned
    /// last.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = utcNow;

    public override DateTimeOffset GetUtcNow() => UtcNow;
}
