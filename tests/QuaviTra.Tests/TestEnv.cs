using System.Runtime.CompilerServices;

namespace QuaviTra.Tests;

/// <summary>Every test runs with its own app-data folder, so AppConfig and Logger never touch the user's.</summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "quavitra-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
    }

    /// <summary>A fresh account name, so tests never share config folders or server state.</summary>
    public static string NewAccount(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
}
