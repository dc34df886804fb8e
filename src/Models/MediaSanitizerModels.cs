/*
 * Types for a media sanitizer: the wipe methods and target kinds on offer, a described target,
 * progress reports during a wipe, and the certificate produced afterwards. The certificate stamps
 * its ID, the current user and the machine name when it is constructed. The ID is the first eight
 * hex digits of a new GUID, in upper case. The certificate renders every field into a fixed-layout
 * text report, and the report's closing statement depends on the recorded status and digest.
 */
using System;
using System.Collections.Generic;

namespace ITMultiTool.Models
{
    /// <summary>
    /// Members take underlying values 0 to 5 in declaration order, so reordering them changes any
    /// stored or cast numbers.
    /// </summary>
    public enum WipeAlgorithm
    {
        QuickZero,
        CryptoRandom,
        NistClear,
        DoD_3Pass,
        NistPurge,
        Gutmann
    }

    /// <summary>
    /// What the sanitizer wipes: a whole disk, one volume, or a file or folder.
    /// </summary>
    public enum TargetMode
    {
        PhysicalDrive,
        Partition,
        FileFolder
    }

    public class WipeAlgorithmItem
    {
        public string Name { get; set; } = string.Empty;
        public string ShortDescription { get; set; } = string.Empty;
        public string DetailedExplanation { get; set; } = string.Empty;
        public WipeAlgorithm Algorithm { get; set; }

        /// <summary>
        /// Returns Name, so anything that renders the item through ToString shows the algorithm's
        /// display name.
        /// </summary>
        public override string ToString() => Name;
    }

    public class SanitizerTarget
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string BusType { get; set; } = "Unknown";
        public long SizeBytes { get; set; }
        /// <summary>
        /// Kept apart from SizeBytes and not derived from it, so whoever sets SizeBytes must also
        /// set this text.
        /// </summary>
        public string SizeDisplay { get; set; } = "0 GB";
        public bool IsSystemDrive { get; set; }
        public List<string> Partitions { get; set; } = new List<string>();
        public TargetMode TargetMode { get; set; }
        
        public string LockoutReason { get; set; } = string.Empty;
        public string PartitionLetter { get; set; } = string.Empty;
        public string FileSystem { get; set; } = string.Empty;
    }

    public class WipeProgressReport
    {
        public long BytesWritten { get; set; }
        public long TotalBytes { get; set; }
        public double Percent { get; set; }
        public double ThroughputMbps { get; set; }
        public TimeSpan Elapsed { get; set; }
        public TimeSpan Remaining { get; set; }
        /// <summary>
        /// Both pass counters start at 1, so a report that never sets them describes a single-pass
        /// wipe.
        /// </summary>
        public int CurrentPass { get; set; } = 1;
        public int TotalPasses { get; set; } = 1;
        public string PassDescription { get; set; } = string.Empty;
        public string HexPreview { get; set; } = string.Empty;
    }

    public class SanitizationCertificate
    {
        // Auto-generated unique identifier for the audit trail
        public string CertificateId { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

        // Device Meta-Data
        public string TargetIdentifier { get; set; } = string.Empty;
        public string TargetModel { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string BusType { get; set; } = string.Empty;
        /// <summary>
        /// CapacityBytes and BytesOverwritten are independent values; the report prints both
        /// without comparing them.
        /// </summary>
        public long CapacityBytes { get; set; }

        // Action Meta-Data
        public string AlgorithmName { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get; set; }
        public long BytesOverwritten { get; set; }

        // Verification & Security
        public string VerificationHash { get; set; } = string.Empty;
        /// <summary>
        /// Operator and MachineName are read from the environment when the certificate is
        /// constructed, not when the report is formatted, so they name the account and computer
        /// that created the object.
        /// </summary>
        public string Operator { get; set; } = Environment.UserName;
        public string MachineName { get; set; } = Environment.MachineName;
        /// <summary>
        /// Status defaults to the verified success text but VerificationHash defaults to empty, so
        /// an untouched certificate still renders the failure statement.
        /// </summary>
        public string Status { get; set; } = "SUCCESS / VERIFIED";
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Generates a highly structured, professional, audit-ready text report.
        /// </summary>
        public string ToFormattedReport()
        {
            // EndTime is labelled UTC but formatted as-is, so it must already hold a UTC value for
            // the label to be true. The checksum and erasure claims are made only for a success
            // that carries a digest, so a failed run's report cannot read as a certificate.
            bool succeeded = Status.StartsWith("SUCCESS", StringComparison.Ordinal) && !string.IsNullOrEmpty(VerificationHash);
            // Stricter than succeeded: only the exact text "SUCCESS / VERIFIED" with a digest
            // counts, so a Status of "SUCCESS" with a digest still certifies erasure but prints
            // "Not verified".
            bool verified = succeeded && Status == "SUCCESS / VERIFIED";
            // Capacity divides by 2^30, so 500,107,862,016 bytes shows as 465.8 GB. Duration
            // prints whole hours past 24 instead of days, e.g. 1 day 2 h 3 min 4 s gives
            // "26:03:04". StartTime and End Time carry no UTC label.
            return $@"======================================================================
                CERTIFICATE OF SANITIZATION
======================================================================
Certificate ID : {CertificateId}
Date / Time    : {EndTime:yyyy-MM-dd HH:mm:ss} UTC
Machine Name   : {MachineName}
Operator       : {Operator}
Status         : {Status}

------------------------ TARGET MEDIA --------------------------------
Device Model   : {TargetModel}
Device ID      : {TargetIdentifier}
Serial Number  : {SerialNumber}
Bus Type       : {BusType}
Capacity       : {CapacityBytes:N0} bytes ({CapacityBytes / 1073741824.0:F1} GB)

--------------------- SANITIZATION METHOD ----------------------------
Standard       : {AlgorithmName}
Start Time     : {StartTime:yyyy-MM-dd HH:mm:ss}
End Time       : {EndTime:yyyy-MM-dd HH:mm:ss}
Duration       : {(int)Duration.TotalHours:00}:{Duration:mm\:ss}
Overwritten    : {BytesOverwritten:N0} bytes
Verification   : {(verified ? "SHA-256 Checksum Verified" : "Not verified")}
SHA-256 Digest : {VerificationHash}
Notes          : {Notes}

======================================================================
{(succeeded ? @"Certified by IT Multi-Tool Media Sanitizer Engine. All data on target
has been permanently overwritten and rendered irrecoverable." : @"The sanitization did not succeed. Data on target may still be
recoverable; this report certifies nothing.")}
======================================================================";
        }
    }
}
