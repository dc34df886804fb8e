/*
 * Checks how SysinternalsService parses handle and signature output. Scripts under the tools'
 * names in the extraction folder each print set output for the service to read. Every file a test
 * writes is recorded in _written and deleted by Dispose. Blank paths and missing files are checked
 * without a tool being placed.
 */
using System.Text;
using ITMultiTool.Services;
using Xunit;

namespace ITMultiTool.Tests;

/// <summary>
/// The tools are not embedded in a test build, so EnsureToolExtracted uses a copy found in its
/// extraction folder. The tests put a shell script there under the tool's name that prints a
/// sample of the tool's output as UTF-16, the way the service reads it; this runs on Linux only.
/// </summary>
public sealed class SysinternalsTests : IDisposable
{
    /// <summary>
    /// Must match the folder where the service looks for extracted tools.
    /// </summary>
    private static readonly string ToolFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ITMultiTool", "Sysinternals");

    private readonly SysinternalsService _service = new();
    private readonly List<string> _written = new();

    public void Dispose() => _written.ForEach(File.Delete);

    private void WriteTool(string toolFileName, string output)
    {
        string path = Path.Combine(ToolFolder, toolFileName);
        // Each UTF-16LE byte becomes a three-digit octal escape that printf turns back into that
        // byte, so the output, zero bytes included, reaches the service unchanged; 'A' gives
        // \101\000.
        string octal = string.Concat(Encoding.Unicode.GetBytes(output).Select(b => "\\" + Convert.ToString(b, 8).PadLeft(3, '0')));
        _written.Add(path);
        TestEnvironment.WriteShellScript(path, "printf '" + octal + "'");
    }

    [Fact]
    public async Task FindLockedHandles_OnABlankPath_RunsNoTool()
    {
        // No handle64.exe exists here, so running the tool would throw FileNotFoundException.
        Assert.Empty(await _service.FindLockedHandlesAsync("  "));
    }

    [Fact]
    public async Task FindLockedHandles_ReadsFullColumnAndLaxPidLines()
    {
        WriteTool("handle64.exe",
            "notepad.exe        pid: 4321   type: File          DESKTOP\\alice     1A4: C:\\Temp\\report.docx\r\n" +
            "WINWORD.EXE pid: 987 C:\\Temp\\report.docx\r\n" +
            "No matching handles found.\r\n");

        var handles = await _service.FindLockedHandlesAsync("\"C:\\Temp\\report.docx\"");

        // The closing "No matching handles found." line yields no entry.
        Assert.Equal(2, handles.Count);
        var full = handles[0];
        Assert.Equal(("notepad.exe", 4321, "File", "DESKTOP\\alice", "1A4:", "C:\\Temp\\report.docx"),
            (full.ProcessName, full.ProcessId, full.Type, full.UserName, full.HandleId, full.FilePath));
        var lax = handles[1];
        // A line with only name, pid and path still parses, and its type is expected as File.
        Assert.Equal(("WINWORD.EXE", 987, "File", "C:\\Temp\\report.docx"), (lax.ProcessName, lax.ProcessId, lax.Type, lax.FilePath));
    }

    [Fact]
    public async Task FindLockedHandles_HandsAFolderPathToTheToolWithItsTrailingBackslash()
    {
        string received = Path.Combine(ToolFolder, "handle-path.txt");
        string tool = Path.Combine(ToolFolder, "handle64.exe");
        _written.AddRange([tool, received]);
        // The script saves its fourth argument, so the test sees exactly the path the service
        // passed, trailing backslash included.
        TestEnvironment.WriteShellScript(tool, $"printf '%s' \"$4\" > '{received}'");

        await _service.FindLockedHandlesAsync("C:\\Temp\\");

        Assert.Equal("C:\\Temp\\", File.ReadAllText(received));
    }

    [Fact]
    public async Task ScanBinary_OnAMissingFile_SaysFileNotFound()
    {
        // The path lies under ToolFolder but no file is written there, so the service takes its
        // missing-file branch.
        var result = await _service.ScanBinaryAsync(Path.Combine(ToolFolder, "missing.exe"));

        Assert.Equal("File Not Found", result.Verified);
        Assert.Equal("missing.exe", result.FileName);
        Assert.False(result.IsSigned);
    }

    [Fact]
    public async Task ScanBinary_ReadsVerifiedPublisherAndHashLines()
    {
        WriteTool("sigcheck64.exe",
            "c:\\windows\\notepad.exe:\r\n" +
            "\tVerified:\tSigned\r\n" +
            "\tSigning date:\t10:15 AM 5/3/2024\r\n" +
            "\tPublisher:\tMicrosoft Windows\r\n" +
            "\tFile version:\t10.0.19041.1\r\n" +
            "\tMachineType:\t64-bit\r\n" +
            "\tMD5:\tD41D8CD98F00B204E9800998ECF8427E\r\n" +
            "\tSHA1:\tDA39A3EE5E6B4B0D3255BFEF95601890AFD80709\r\n" +
            "\tPESHA1:\t0000000000000000000000000000000000000000\r\n" +
            "\tSHA256:\tE3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855\r\n");
        string target = Path.Combine(ToolFolder, "sample.exe");
        _written.Add(target);
        // The target must exist for the scan to reach the tool; the script ignores its content.
        File.WriteAllText(target, "MZ");

        var result = await _service.ScanBinaryAsync(target);

        // IsSigned follows the Verified line reading Signed; each tab-separated field fills one
        // property, and the PESHA1 line does not overwrite Sha1.
        Assert.True(result.IsSigned);
        Assert.Equal("10:15 AM 5/3/2024", result.SigningDate);
        Assert.Equal("Microsoft Windows", result.Publisher);
        Assert.Equal("10.0.19041.1", result.FileVersion);
        Assert.Equal("64-bit", result.MachineType);
        Assert.Equal("D41D8CD98F00B204E9800998ECF8427E", result.Md5);
        Assert.Equal("DA39A3EE5E6B4B0D3255BFEF95601890AFD80709", result.Sha1);
        Assert.Equal("E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855", result.Sha256);
    }
}
