using System.Runtime.CompilerServices;

namespace Dravitix.Tests;

/// <summary>Engine takes its folders from HOME when its type is first touched, so every test run
/// gets a HOME of its own before that.</summary>
static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dravitix-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    /// <summary>A new empty folder under the test HOME.</summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
}
