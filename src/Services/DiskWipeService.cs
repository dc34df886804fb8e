using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Management.Infrastructure;
using Microsoft.Win32.SafeHandles;
using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Lists disks (CIM storage classes), volumes (DriveInfo) and files as targets and overwrites
/// them. Every target kind becomes one or more Streams so a single overwrite loop serves all;
/// raw devices are opened with CreateFile because volumes must be locked through their handle.
/// </summary>
public partial class DiskWipeService : IDiskWipeService
{
    /// <summary>
    /// 1.5 MiB: a multiple of 4096, so raw-device writes stay sector-aligned, and of 3, so the
    /// three-byte Gutmann patterns run on unbroken from one chunk to the next.
    /// </summary>
    private const int BufferSize = 3 << 19;
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint FileShareRead = 1, FileShareWrite = 2, OpenExisting = 3;
    private const uint FileFlagWriteThrough = 0x80000000;
    private const uint FsctlLockVolume = 0x00090018, FsctlDismountVolume = 0x00090020;
    private const uint IoctlStorageReinitializeMedia = 0x002D9640;

    /// <summary>
    /// Hidden and system files are included (the default options would skip them, and the folder
    /// delete would then remove them unshredded); links are skipped so a shred never reaches
    /// outside the chosen folder, and an unreadable entry fails the run instead of being passed over.
    /// </summary>
    private static readonly EnumerationOptions AllFiles = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = false
    };

    private static readonly (string, byte[]?) RandomPass = ("Cryptographic random data", null);

    /// <summary>Gutmann passes 5 to 31, the patterns aimed at MFM and RLL encodings.</summary>
    private static readonly byte[][] GutmannPatterns =
    [
        [0x55], [0xAA], [0x92, 0x49, 0x24], [0x49, 0x24, 0x92], [0x24, 0x92, 0x49],
        .. Enumerable.Range(0, 16).Select(i => new[] { (byte)(i * 0x11) }),
        [0x92, 0x49, 0x24], [0x49, 0x24, 0x92], [0x24, 0x92, 0x49],
        [0x6D, 0xB6, 0xDB], [0xB6, 0xDB, 0x6D], [0xDB, 0x6D, 0xB6]
    ];

    private CancellationTokenSource? _abort;

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeviceIoControl(SafeFileHandle device, uint controlCode, uint[]? inBuffer, int inSize, IntPtr outBuffer, int outSize, out int bytesReturned, IntPtr overlapped);

    public List<SanitizerTarget> GetPhysicalDrives()
    {
        var drives = new List<SanitizerTarget>();
        try
        {
            const string ns = @"root\Microsoft\Windows\Storage";
            using var session = CimSession.Create(null);
            var letters = new Dictionary<uint, List<string>>();
            foreach (var part in session.QueryInstances(ns, "WQL", "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
            {
                // DriveLetter is a char16 that holds 0 for a partition without a letter.
                string letter = Prop(part, "DriveLetter")?.ToString() ?? "";
                if (letter.Length != 1 || !char.IsLetter(letter[0])) continue;
                uint disk = Convert.ToUInt32(Prop(part, "DiskNumber"));
                if (!letters.TryGetValue(disk, out var list)) letters[disk] = list = new List<string>();
                list.Add(letter.ToUpperInvariant() + ":");
            }

            string windowsDrive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "").TrimEnd('\\');
            foreach (var disk in session.QueryInstances(ns, "WQL", "SELECT * FROM MSFT_Disk"))
            {
                uint number = Convert.ToUInt32(Prop(disk, "Number"));
                string name = Prop(disk, "FriendlyName")?.ToString()?.Trim() ?? "Unknown";
                long size = Convert.ToInt64(Prop(disk, "Size"));
                var partitions = letters.GetValueOrDefault(number) ?? new List<string>();
                // Windows cannot overwrite the disk it runs from, whichever of the three flags says so.
                bool isSystem = Convert.ToBoolean(Prop(disk, "IsBoot")) || Convert.ToBoolean(Prop(disk, "IsSystem"))
                    || partitions.Contains(windowsDrive, StringComparer.OrdinalIgnoreCase);
                drives.Add(new SanitizerTarget
                {
                    Id = $@"\\.\PhysicalDrive{number}",
                    DisplayName = $"Disk {number}: {name} ({FormatSize(size)})",
                    Model = name,
                    SerialNumber = Prop(disk, "SerialNumber")?.ToString()?.Trim() ?? "Unknown",
                    BusType = BusTypeName(Convert.ToInt32(Prop(disk, "BusType"))),
                    SizeBytes = size,
                    SizeDisplay = FormatSize(size),
                    Partitions = partitions,
                    TargetMode = TargetMode.PhysicalDrive,
                    IsSystemDrive = isSystem,
                    LockoutReason = isSystem
                        ? $"SYSTEM DRIVE LOCKED: Disk {number} ({name}) holds the running Windows installation. Boot to Windows PE or Linux to sanitize it."
                        : string.Empty
                });
            }
        }
        catch
        {
            // No storage provider (e.g. not Windows) or no access: nothing can be listed.
            return new List<SanitizerTarget>();
        }
        return drives;
    }

    public List<SanitizerTarget> GetPartitions()
    {
        var volumes = new List<SanitizerTarget>();
        string? windowsRoot = Path.GetPathRoot(Environment.SystemDirectory);
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady) continue;
                    string letter = drive.Name.TrimEnd('\\');
                    long size = drive.TotalSize;
                    bool isWindows = string.Equals(drive.Name, windowsRoot, StringComparison.OrdinalIgnoreCase);
                    volumes.Add(new SanitizerTarget
                    {
                        Id = @"\\.\" + letter,
                        DisplayName = $"{letter} {drive.VolumeLabel} ({drive.DriveFormat}, {FormatSize(size)})",
                        Model = drive.VolumeLabel,
                        PartitionLetter = letter,
                        FileSystem = drive.DriveFormat,
                        SizeBytes = size,
                        SizeDisplay = FormatSize(size),
                        TargetMode = TargetMode.Partition,
                        IsSystemDrive = isWindows,
                        LockoutReason = isWindows
                            ? $"SYSTEM DRIVE LOCKED: {letter} is the running Windows volume. Boot to Windows PE or Linux to sanitize it."
                            : string.Empty
                    });
                }
                catch
                {
                    // A volume that vanishes or cannot be read is left out.
                }
            }
        }
        catch
        {
            // Enumeration failed: keep the volumes already listed.
        }
        return volumes;
    }

    public SanitizerTarget CreateFileFolderTarget(string path, bool isFolder)
    {
        long size = isFolder
            ? new DirectoryInfo(path).EnumerateFiles("*", AllFiles).Sum(f => f.Length)
            : new FileInfo(path).Length;
        return new SanitizerTarget
        {
            Id = path,
            DisplayName = path,
            Model = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)),
            BusType = isFolder ? "Folder" : "File",
            SizeBytes = size,
            SizeDisplay = FormatSize(size),
            TargetMode = TargetMode.FileFolder
        };
    }

    public async Task<SanitizationCertificate?> ExecuteWipeAsync(
        SanitizerTarget target,
        WipeAlgorithm algorithm,
        IProgress<WipeProgressReport> progress,
        CancellationToken cancellationToken)
    {
        // A fresh source per run, so an abort from an earlier run cannot stop this one.
        var abort = new CancellationTokenSource();
        _abort = abort;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, abort.Token);
        return await Task.Run(() => Wipe(target, algorithm, progress, linked.Token), linked.Token);
    }

    public void AbortWipe() => _abort?.Cancel();

    private static SanitizationCertificate Wipe(SanitizerTarget target, WipeAlgorithm algorithm, IProgress<WipeProgressReport> progress, CancellationToken token)
    {
        var certificate = new SanitizationCertificate
        {
            TargetIdentifier = target.Id,
            TargetModel = target.Model,
            SerialNumber = target.SerialNumber,
            BusType = target.BusType,
            CapacityBytes = target.SizeBytes,
            AlgorithmName = algorithm.ToString(),
            StartTime = DateTime.UtcNow
        };

        if (algorithm == WipeAlgorithm.NistPurge)
        {
            Purge(target, progress);
            certificate.VerificationHash = "N/A (controller sanitize)";
            certificate.Status = "SUCCESS / CONTROLLER SANITIZE";
            certificate.Notes = "The drive controller erased all user data itself (IOCTL_STORAGE_REINITIALIZE_MEDIA); no overwrite pass was read back.";
            return Finish(certificate, 0);
        }

        var passes = PassesFor(algorithm);
        bool isFolder = target.TargetMode == TargetMode.FileFolder && Directory.Exists(target.Id);
        string[] files = target.TargetMode != TargetMode.FileFolder ? []
            : isFolder ? Directory.GetFiles(target.Id, "*", AllFiles) : [target.Id];
        var units = new List<(FileStream Stream, long Length)>();
        var heldVolumes = new List<FileStream>();
        long written = 0;
        try
        {
            if (target.TargetMode == TargetMode.FileFolder)
            {
                // Every file is opened exclusively before the first write, so a file in use fails
                // the run before anything has been overwritten.
                foreach (var file in files)
                {
                    var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 0, FileOptions.WriteThrough);
                    units.Add((stream, stream.Length));
                }
            }
            else if (target.TargetMode == TargetMode.Partition)
            {
                units.Add((OpenDevice(target.Id, lockVolume: true), target.SizeBytes));
            }
            else
            {
                // Windows refuses raw writes into a mounted volume, so the disk's volumes are
                // locked and dismounted first and held that way until the wipe ends.
                foreach (var letter in target.Partitions) heldVolumes.Add(OpenDevice(@"\\.\" + letter, lockVolume: true));
                units.Add((OpenDevice(target.Id, lockVolume: false), target.SizeBytes));
            }

            var buffer = new byte[BufferSize];
            long grandTotal = units.Sum(u => u.Length) * passes.Length;
            using var writtenHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var clock = Stopwatch.StartNew();
            TimeSpan lastReport = TimeSpan.Zero;
            int reportedPass = 0;

            // Walks every unit from its start in buffer-sized chunks; cancellation is honoured
            // between chunks and each unit is flushed to the disk after its last chunk.
            IEnumerable<(FileStream Stream, int Count)> Chunks()
            {
                foreach (var (stream, length) in units)
                {
                    stream.Position = 0;
                    for (long done = 0; done < length;)
                    {
                        token.ThrowIfCancellationRequested();
                        int count = (int)Math.Min(buffer.Length, length - done);
                        yield return (stream, count);
                        done += count;
                    }
                    stream.Flush(true);
                }
            }

            for (int pass = 0; pass < passes.Length; pass++)
            {
                var (description, pattern) = passes[pass];
                bool isLast = pass == passes.Length - 1;
                if (pattern != null)
                    for (int i = 0; i < buffer.Length; i++) buffer[i] = pattern[i % pattern.Length];

                foreach (var (stream, count) in Chunks())
                {
                    if (pattern == null) RandomNumberGenerator.Fill(buffer.AsSpan(0, count));
                    stream.Write(buffer, 0, count);
                    if (isLast) writtenHash.AppendData(buffer, 0, count);
                    written += count;

                    // Every pass and the end are reported; within a pass a few times a second.
                    var elapsed = clock.Elapsed;
                    if (pass + 1 == reportedPass && elapsed - lastReport < ReportInterval && written < grandTotal) continue;
                    reportedPass = pass + 1;
                    lastReport = elapsed;
                    double seconds = Math.Max(elapsed.TotalSeconds, 0.001);
                    progress.Report(new WipeProgressReport
                    {
                        BytesWritten = written,
                        TotalBytes = grandTotal,
                        Percent = written * 100.0 / grandTotal,
                        ThroughputMbps = written / 1048576.0 / seconds,
                        Elapsed = elapsed,
                        Remaining = TimeSpan.FromSeconds(seconds * (grandTotal - written) / written),
                        CurrentPass = pass + 1,
                        TotalPasses = passes.Length,
                        PassDescription = description,
                        HexPreview = BitConverter.ToString(buffer, 0, Math.Min(count, 16)).Replace('-', ' ')
                    });
                }
            }

            using var readHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var (stream, count) in Chunks())
            {
                stream.ReadExactly(buffer, 0, count);
                readHash.AppendData(buffer, 0, count);
            }
            byte[] expected = writtenHash.GetHashAndReset();
            certificate.VerificationHash = Convert.ToHexString(expected);
            if (!expected.AsSpan().SequenceEqual(readHash.GetHashAndReset()))
                certificate.Status = "FAILED / VERIFICATION MISMATCH";
        }
        finally
        {
            foreach (var (stream, _) in units) stream.Dispose();
            foreach (var volume in heldVolumes) volume.Dispose();
        }

        // The random name replaces the original one in the directory before the entry goes.
        foreach (var file in files)
        {
            string renamed = Path.Combine(Path.GetDirectoryName(file)!, Path.GetRandomFileName());
            File.Move(file, renamed);
            File.Delete(renamed);
        }
        if (isFolder) Directory.Delete(target.Id, recursive: true);
        if (files.Length > 0) certificate.Notes = $"{files.Length} file(s) overwritten in place, renamed and deleted.";
        return Finish(certificate, written);
    }

    /// <summary>
    /// Only a whole drive's controller can sanitize its media (including spare and remapped
    /// blocks), so any other target is refused before anything is touched.
    /// </summary>
    private static void Purge(SanitizerTarget target, IProgress<WipeProgressReport> progress)
    {
        if (target.TargetMode != TargetMode.PhysicalDrive)
            throw new NotSupportedException("NIST Purge runs the drive controller's own sanitize command, which erases a whole physical drive; it cannot be applied to a partition, file or folder. Choose an overwrite method instead.");

        progress.Report(new WipeProgressReport
        {
            TotalBytes = target.SizeBytes,
            PassDescription = "Controller sanitize command (IOCTL_STORAGE_REINITIALIZE_MEDIA)"
        });
        using var disk = OpenDevice(target.Id, lockVolume: false);
        // STORAGE_REINITIALIZE_MEDIA: Version and Size (16 bytes), a timeout in seconds generous
        // enough for a large hard disk, and SanitizeMode 0 (the drive's default method).
        uint[] request = [16, 16, 24 * 3600, 0];
        if (!DeviceIoControl(disk.SafeFileHandle, IoctlStorageReinitializeMedia, request, 16, IntPtr.Zero, 0, out _, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"The controller of {target.Id} refused the sanitize command");
    }

    private static SanitizationCertificate Finish(SanitizationCertificate certificate, long written)
    {
        certificate.EndTime = DateTime.UtcNow;
        certificate.Duration = certificate.EndTime - certificate.StartTime;
        certificate.BytesOverwritten = written;
        return certificate;
    }

    /// <summary>Each pass's description and repeating pattern; a null pattern is random data.</summary>
    private static (string Description, byte[]? Pattern)[] PassesFor(WipeAlgorithm algorithm) => algorithm switch
    {
        WipeAlgorithm.QuickZero => [("Zeros (0x00)", [0x00])],
        WipeAlgorithm.CryptoRandom => [RandomPass],
        WipeAlgorithm.DoD_3Pass => [("Zeros (0x00)", [0x00]), ("Ones (0xFF)", [0xFF]), RandomPass],
        // NIST SP 800-88 Clear: a single write pass of a fixed value.
        WipeAlgorithm.NistClear => [("NIST Clear fixed value (0x00)", [0x00])],
        WipeAlgorithm.Gutmann =>
        [
            .. Enumerable.Repeat(RandomPass, 4),
            .. GutmannPatterns.Select(p => ($"Gutmann pattern 0x{Convert.ToHexString(p)}", (byte[]?)p)),
            .. Enumerable.Repeat(RandomPass, 4)
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(algorithm))
    };

    /// <summary>
    /// Opens a raw volume or disk for unbuffered, written-through access. A volume is locked and
    /// dismounted so no file system writes into it (or caches it) while it is overwritten.
    /// </summary>
    private static FileStream OpenDevice(string id, bool lockVolume)
    {
        var handle = CreateFile(id, GenericRead | GenericWrite, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, FileFlagWriteThrough, IntPtr.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Cannot open {id} (administrator rights are required)");
        if (lockVolume && !(DeviceIoControl(handle, FsctlLockVolume, null, 0, IntPtr.Zero, 0, out _, IntPtr.Zero)
                            && DeviceIoControl(handle, FsctlDismountVolume, null, 0, IntPtr.Zero, 0, out _, IntPtr.Zero)))
        {
            int error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new Win32Exception(error, $"Cannot lock and dismount {id}; close every program using it");
        }
        return new FileStream(handle, FileAccess.ReadWrite, 0);
    }

    private static object? Prop(CimInstance instance, string name) => instance.CimInstanceProperties[name]?.Value;

    private static string FormatSize(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / 1073741824.0:F1} GB" : $"{bytes / 1048576.0:F1} MB";

    /// <summary>MSFT_Disk.BusType values as the storage provider documents them.</summary>
    private static string BusTypeName(int busType) => busType switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "IEEE 1394", 5 => "SSA", 6 => "Fibre Channel",
        7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC",
        14 => "Virtual", 15 => "File Backed Virtual", 16 => "Storage Spaces", 17 => "NVMe",
        _ => "Unknown"
    };
}
