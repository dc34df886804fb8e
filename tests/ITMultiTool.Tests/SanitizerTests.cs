/*
 * Runs DiskWipeService wipes on random-content files in a fresh temp folder, which Dispose
 * removes. A hard link made with ln keeps a second name for the wiped data. After the original
 * name is deleted, the test can still read through the link the bytes the wipe left in place.
 * Progress goes through a synchronous IProgress, so assertions see every report in order.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using ITMultiTool.Models;
using ITMultiTool.Services;
using ITMultiTool.ViewModels;
using Xunit;

namespace ITMultiTool.Tests;

public class SanitizerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sanitizer-").FullName;
    private readonly DiskWipeService _service = new();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Reports on the calling thread, so every report is recorded before the wipe goes on.</summary>
    private sealed class SyncProgress(Action<WipeProgressReport> onReport) : IProgress<WipeProgressReport>
    {
        public void Report(WipeProgressReport value) => onReport(value);
    }

    private string NewFile(string path, int length)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(length));
        return path;
    }

    /// <summary>A second name for the same data, which still shows the bytes after the shred.</summary>
    private string HardLink(string path)
    {
        string link = Path.Combine(_dir, "link-" + Path.GetFileName(path));
        // The link sits in the test folder's root, outside any folder being shredded.
        Process.Start("ln", new[] { path, link })!.WaitForExit();
        return link;
    }

    /// <summary>
    /// No token is ever cancelled; the abort test stops the run through AbortWipe instead.
    /// </summary>
    private Task<SanitizationCertificate?> Wipe(SanitizerTarget target, WipeAlgorithm algorithm, Action<WipeProgressReport>? onReport = null) =>
        _service.ExecuteWipeAsync(target, algorithm, new SyncProgress(onReport ?? (_ => { })), CancellationToken.None);

    [Fact]
    public async Task QuickZero_OverwritesFileInPlaceThenDeletesIt_AndCertifiesTheZeros()
    {
        string file = NewFile(Path.Combine(_dir, "secret.bin"), 5000);
        string link = HardLink(file);

        var cert = await Wipe(_service.CreateFileFolderTarget(file, false), WipeAlgorithm.QuickZero);

        Assert.False(File.Exists(file));
        // Only the link is left in the root, so the shred leaves no renamed or extra file beside
        // it.
        Assert.Equal([link], Directory.GetFiles(_dir));
        Assert.Equal(new byte[5000], File.ReadAllBytes(link));
        // The certified hash is the SHA-256 of 5000 zero bytes, so the hash covers the final
        // content.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(new byte[5000])), cert!.VerificationHash);
        Assert.Equal("SUCCESS / VERIFIED", cert.Status);
        Assert.Equal(5000, cert.BytesOverwritten);
        Assert.Equal(DateTimeKind.Utc, cert.EndTime.Kind);
        // Times are UTC, and the start lies within the last minute and no later than the end.
        Assert.InRange(cert.StartTime, DateTime.UtcNow.AddMinutes(-1), cert.EndTime);
        Assert.Contains("SHA-256 Checksum Verified", cert.ToFormattedReport());
        Assert.Contains("rendered irrecoverable", cert.ToFormattedReport());
    }

    [Fact]
    public void Report_OfAFailedWipe_ClaimsNeitherVerificationNorErasure()
    {
        var report = new SanitizationCertificate { Status = "FAILED / VERIFICATION MISMATCH" }.ToFormattedReport();

        Assert.DoesNotContain("Checksum Verified", report);
        Assert.DoesNotContain("irrecoverable", report);
    }

    [Fact]
    public async Task Folder_IsShreddedWithItsSubfoldersAndHiddenFiles()
    {
        string folder = Path.Combine(_dir, "folder");
        NewFile(Path.Combine(folder, "a.txt"), 100);
        NewFile(Path.Combine(folder, "sub", "b.txt"), 200);
        string hidden = NewFile(Path.Combine(folder, "sub", "deeper", ".hidden"), 300);
        string link = HardLink(hidden);

        var target = _service.CreateFileFolderTarget(folder, true);
        var cert = await Wipe(target, WipeAlgorithm.QuickZero);

        // Size sums every file under the folder, nested and hidden ones included: 100 + 200 + 300
        // = 600; Model is the folder's name.
        Assert.Equal(("folder", 600L), (target.Model, target.SizeBytes));
        Assert.False(Directory.Exists(folder));
        Assert.Equal(new byte[300], File.ReadAllBytes(link));
        Assert.Equal(600, cert!.BytesOverwritten);
    }

    [Fact]
    public async Task DoD3Pass_ReportsZerosOnesThenRandom_AndCertifiesTheRandomPass()
    {
        string file = NewFile(Path.Combine(_dir, "dod.bin"), 4096);
        string link = HardLink(file);
        var reports = new List<WipeProgressReport>();

        var cert = await Wipe(_service.CreateFileFolderTarget(file, false), WipeAlgorithm.DoD_3Pass, reports.Add);

        // Passes run 1 to 3 in order: zeros, then 0xFF, then a last pass whose bytes the
        // certificate hash matches through the link.
        Assert.Equal([1, 2, 3], reports.Select(r => r.CurrentPass).Distinct());
        Assert.All(reports, r => Assert.Equal(3, r.TotalPasses));
        Assert.StartsWith("00 00", reports.First(r => r.CurrentPass == 1).HexPreview);
        Assert.StartsWith("FF FF", reports.First(r => r.CurrentPass == 2).HexPreview);
        Assert.Equal(100, reports[^1].Percent);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(link))), cert!.VerificationHash);
        // The byte count covers every pass: 3 × 4096 = 12288.
        Assert.Equal(3 * 4096, cert.BytesOverwritten);
    }

    [Fact]
    public async Task AbortWipe_StopsTheRunWithOperationCanceled_AndLeavesTheFile()
    {
        string file = NewFile(Path.Combine(_dir, "abort.bin"), 4096);

        // The callback aborts on the first progress report, so the run throws before any delete
        // and the file survives.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Wipe(_service.CreateFileFolderTarget(file, false), WipeAlgorithm.DoD_3Pass, _ => _service.AbortWipe()));

        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task NistPurge_OnAFile_IsRefusedWithoutTouchingIt()
    {
        string file = NewFile(Path.Combine(_dir, "purge.bin"), 100);
        byte[] before = File.ReadAllBytes(file);

        // On a file, NistPurge throws before anything is written, so the content is unchanged.
        var ex = await Assert.ThrowsAsync<NotSupportedException>(() =>
            Wipe(_service.CreateFileFolderTarget(file, false), WipeAlgorithm.NistPurge));

        Assert.Contains("physical drive", ex.Message);
        Assert.Equal(before, File.ReadAllBytes(file));
    }

    [Fact]
    public void PartitionMode_ListsThisMachinesVolumes()
    {
        var vm = new SanitizerViewModel(_service, _ => { });

        // Setting the mode fills Targets with the service's partitions, in the same order.
        vm.SelectedTargetMode = TargetMode.Partition;

        var volumes = _service.GetPartitions();
        Assert.NotEmpty(vm.Targets);
        Assert.Equal(volumes.Select(v => v.Id), vm.Targets.Select(t => t.Id));
        Assert.All(vm.Targets, t => Assert.Equal(TargetMode.Partition, t.TargetMode));
    }
}
