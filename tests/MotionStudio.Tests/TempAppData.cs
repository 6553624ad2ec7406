namespace MotionStudio.Tests;

/// <summary>Points the per-user data folder (ApplicationData, which follows XDG_CONFIG_HOME on Linux)
/// at a fresh temporary folder for the life of a test.</summary>
sealed class TempAppData : IDisposable
{
    /// <summary>
    /// Read before the constructor overwrites it; if it was unset, Dispose restores null, which
    /// removes the variable again.
    /// </summary>
    readonly string? old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "meditor-test-" + Guid.NewGuid().ToString("N"));

    public TempAppData()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
        // Delete errors are swallowed so cleanup cannot fail the test.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>Tests that move the data folder run one at a time.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection { }
