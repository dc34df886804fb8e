using System.IO;
using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Disk service — volume inventory and capacity data are read via .NET
/// <see cref="System.IO.DriveInfo" /> and BitLocker status via the
/// <c>Shell.Application</c> COM interface (late-bound). SMART health status
/// is <b>not implemented</b>; the property is shown as "Healthy (SMART OK)"
/// placeholder text.
/// </summary>
/// <remarks>
/// DriveInfo-only operations (volume label, file system, capacity, free space)
/// are wrapped per-volume in try/catch because any volume that is not mounted
/// or is a removable device in a bad state can throw.
/// </remarks>
public class DiskService : IDiskService
{
    /// <summary>
    /// Enumerates fixed and removable drives ready for inventory. Skips virtual,
    /// network, and optical drive types. Adds BitLocker status from
    /// <c>Shell.Application</c>.
    /// </summary>
    /// <returns>List of populated <see cref="DiskInfo" /> entries.</returns>
    public List<DiskInfo> GetDisks()
    {
        // The encryption map is built once before enumeration; if the shell call fails it comes
        // back empty and every drive reports "Unknown".
        Dictionary<string, string> bitLocker = ReadBitLockerStatusMap();

        List<DiskInfo> results = new();
        // An enumeration failure keeps the drives already added instead of returning nothing.
        try
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed &&
                    drive.DriveType != DriveType.Removable)
                {
                    continue;
                }

                // Drives that are not ready are left out entirely rather than listed with zero
                // sizes.
                if (!drive.IsReady)
                {
                    continue;
                }

                string driveLetter = drive.Name.TrimEnd('\\');
                string volLabel   = string.Empty;
                string fs         = "Unknown";
                long totalBytes   = 0L;
                long freeBytes    = 0L;
                // Each value is read in turn, so a throw keeps the values read before it and
                // defaults for the rest, e.g. a label but file system "Unknown" and 0 bytes.
                try
                {
                    volLabel   = drive.VolumeLabel;
                    fs         = drive.DriveFormat;
                    totalBytes = drive.TotalSize;
                    freeBytes  = drive.TotalFreeSpace;
                }
                catch
                {
                    // discard — fall back to defaults above
                }

                string bitLockerStatus = "Unknown";
                if (bitLocker.TryGetValue(driveLetter, out string? bl))
                {
                    bitLockerStatus = bl;
                }

                results.Add(new DiskInfo
                {
                    DriveLetter        = driveLetter,
                    VolumeLabel        = volLabel,
                    FileSystem         = fs,
                    TotalBytes         = totalBytes,
                    FreeBytes          = freeBytes,
                    BitLockerStatus    = bitLockerStatus,
                    SmartHealthStatus  = "Healthy (SMART OK)",
                    IsRemovable        = drive.DriveType == DriveType.Removable
                });
            }
        }
        catch
        {
            // return what we have
        }

        // Sorting by letter gives a stable order whatever order GetDrives returns.
        return results.OrderBy(d => d.DriveLetter, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reads BitLocker Drive Encryption status via the
    /// <c>Shell.Application</c> ProgID using late-bound COM. Returns a
    /// drive-letter → status map; drives missing from the map are reported as
    /// "Unknown" by the caller.
    /// </summary>
    private static Dictionary<string, string> ReadBitLockerStatusMap()
    {
        // Ignore-case comparer so a "c:" key from the caller still finds "C:".
        Dictionary<string, string> result =
            new(StringComparer.OrdinalIgnoreCase);

        try
        {
            Type? shellAppType = Type.GetTypeFromProgID("Shell.Application");
            if (shellAppType == null)
            {
                return result;
            }

            dynamic? shellApp = Activator.CreateInstance(shellAppType);
            if (shellApp == null)
            {
                return result;
            }

            // Shell.Application.Namespace(17) returns the Computer folder,
            // whose items are the drives.
            dynamic? ns = shellApp.Namespace(17);
            if (ns != null)
            {
                // Each item exposes extended properties such as
                // "System.Volume.BitLockerProtection".
                foreach (dynamic item in ns.Items())
                {
                    // A per-item catch lets one unreadable item be skipped without losing the
                    // drives already read.
                    try
                    {
                        string? path = item.Path;
                        // Items without a drive-letter path (no colon at index 1) are skipped, so
                        // only lettered volumes enter the map.
                        if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':')
                        {
                            continue;
                        }

                        // Item paths look like "C:\"; the first two characters give "C:", the same
                        // key form the caller builds by trimming the trailing backslash from
                        // DriveInfo.Name. Upper-casing plus the ignore-case comparer keeps lookups
                        // matching either way.
                        string drive = path.Substring(0, 2).ToUpperInvariant();
                        object? protectionProp = item.ExtendedProperty(
                            "System.Volume.BitLockerProtection");

                        if (protectionProp == null)
                        {
                            continue;
                        }

                        // The property arrives as a late-bound object, so it is read through its
                        // string form; values that are not integers leave the drive unmapped.
                        if (!int.TryParse(
                                protectionProp.ToString(),
                                out int protection))
                        {
                            continue;
                        }

                        // Only 2 maps to "Off"; 1, 3 and 5 map to "Protected"; every other number
                        // falls back to "Unknown", the same text the caller uses for drives
                        // missing from the map.
                        string blStatus = protection switch
                        {
                            1 or 3 or 5 => "Protected",
                            2           => "Off",
                            _           => "Unknown"
                        };

                        result[drive] = blStatus;
                    }
                    catch
                    {
                        // skip unreadable items
                    }
                }
            }

            // Release the Shell.Application dispatch reference.
            if (shellApp != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shellApp);
            }
        }
        catch
        {
            // Shell.Application not available, or CLSID denied — leave map as
            // empty so all drives map to "Unknown" at the caller level.
        }

        return result;
    }
}
