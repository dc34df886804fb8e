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

    /// <summary>
    /// Writes an executable shell script at a Windows tool's path, so the service under test runs
    /// it in the tool's place (on Linux, where the real tools do not exist).
    /// </summary>
    public static void WriteShellScript(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
