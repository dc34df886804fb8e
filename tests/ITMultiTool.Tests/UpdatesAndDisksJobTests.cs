/*
 * Checks two services against the machine the tests run on: an offline update scan that must fall
 * back to unknown values with a message, and the disks view model's split of the host's real
 * volumes into fixed and removable lists.
 */
using ITMultiTool.Services;
using ITMultiTool.ViewModels;
using Xunit;

namespace ITMultiTool.Tests;

public class UpdatesAndDisksJobTests
{
    [Fact]
    public async Task WindowsUpdateScan_WithoutUpdateAgent_GivesUnknownCountWithItsMessage()
    {
        // With online set to false and no update agent present, the result must carry an error
        // message and show 'Unknown' in place of counts.
        var info = await new WindowsUpdateService().SearchUpdatesAsync(online: false);

        Assert.False(string.IsNullOrEmpty(info.ErrorMessage));
        Assert.StartsWith("Unknown", info.PendingDisplay);
        Assert.Equal("Unknown", info.RebootPendingDisplay);
    }

    [Fact]
    public void DisksTab_ShowsThisMachinesVolumesInTheirLists()
    {
        var expected = new DiskService().GetDisks();
        var toasts = new List<string>();

        var vm = new DisksViewModel(new DiskService(), toasts.Add);

        Assert.NotEmpty(expected);
        // Sequence equality, so each list must keep the service's order, with IsRemovable alone
        // deciding which list a volume joins.
        Assert.Equal(expected.Where(d => !d.IsRemovable).Select(d => d.DriveLetter), vm.FixedDrives.Select(d => d.DriveLetter));
        Assert.Equal(expected.Where(d => d.IsRemovable).Select(d => d.DriveLetter), vm.RemovableDrives.Select(d => d.DriveLetter));
        Assert.False(vm.HasNoDrives);
        var first = vm.FixedDrives.Concat(vm.RemovableDrives).First();
        // One decimal place each: 12.34 free of 465.76 would read '12.3 GB free of 465.8 GB'.
        Assert.Equal($"{first.FreeGb:F1} GB free of {first.TotalGb:F1} GB", first.SpaceSummary);
        Assert.True(first.TotalBytes > 0);
    }
}
