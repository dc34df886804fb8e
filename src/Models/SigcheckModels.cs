/*
 * Immutable records for results read from Sysinternals tools: one locked handle, one file's
 * signature and hash details, and a command run's exit code and captured output. Properties are
 * init-only and strings default to empty, except a handle's Type, which starts as "File".
 */
using System;

namespace ITMultiTool.Models;

public sealed record LockedHandleInfo
{
    public string ProcessName { get; init; } = string.Empty;
    public int ProcessId { get; init; }
    public string Type { get; init; } = "File";
    public string UserName { get; init; } = string.Empty;
    public string HandleId { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
}

public sealed record SigcheckResult
{
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Verified { get; init; } = string.Empty;
    /// <summary>
    /// Exact, case-insensitive match on "Signed"; any other Verified text, including empty, counts
    /// as unsigned.
    /// </summary>
    public bool IsSigned => string.Equals(Verified, "Signed", StringComparison.OrdinalIgnoreCase);
    public string SigningDate { get; init; } = string.Empty;
    public string Publisher { get; init; } = string.Empty;
    public string Company { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Product { get; init; } = string.Empty;
    public string FileVersion { get; init; } = string.Empty;
    public string MachineType { get; init; } = string.Empty;
    public string Md5 { get; init; } = string.Empty;
    public string Sha1 { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string VirusTotal { get; init; } = string.Empty;
}

/// <summary>Exit code and captured output of one Sysinternals command-line run.</summary>
public sealed record SysinternalsCliResult(int ExitCode, string Output, string Error);
