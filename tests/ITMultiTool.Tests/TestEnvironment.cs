using System.Runtime.CompilerServices;

namespace ITMultiTool.Tests;

/// <summary>
/// Points the local application data folder (XDG_DATA_HOME on Linux) at a temporary folder
/// before any test touches SettingsService, whose settings path is fixed when its type loads.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "itmultitool-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(DataHome, recursive: true);
    }
}
