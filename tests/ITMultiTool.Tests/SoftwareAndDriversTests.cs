/*
 * Drives SoftwareAndDriversViewModel over an IInventoryService that returns three set programs and
 * three set drivers. The tests check loading, text filtering, count summaries and error handling.
 * Toasts are collected into a list so their text and order can be checked.
 */
using ITMultiTool.Models;
using ITMultiTool.Services;
using ITMultiTool.ViewModels;
using Xunit;

namespace ITMultiTool.Tests;

public class SoftwareAndDriversTests
{
    /// <summary>Answers for InventoryService, which reads only the Windows registry and pnputil.</summary>
    private sealed class StubInventory : IInventoryService
    {
        /// <summary>
        /// A settable delegate, so a test can make a later scan throw; each call builds a new list.
        /// </summary>
        public Func<List<InstalledProgramItem>> Programs { get; set; } = () => new()
        {
            new() { DisplayName = "7-Zip 24.08", Publisher = "Igor Pavlov", Version = "24.08" },
            new() { DisplayName = "Notepad++", Publisher = "Notepad++ Team", Version = "8.6.9" },
            new() { DisplayName = "Firefox", Publisher = "Mozilla", Version = "128.0" },
        };

        public Task<List<InstalledProgramItem>> GetInstalledProgramsAsync() => Task.FromResult(Programs());

        public Task<List<InstalledDriverItem>> GetInstalledDriversAsync() => Task.FromResult(new List<InstalledDriverItem>
        {
            new() { PublishedName = "oem12.inf", OriginalName = "nvlddmkm.inf", ClassName = "Display", ProviderName = "NVIDIA" },
            new() { PublishedName = "oem3.inf", OriginalName = "rt640x64.inf", ClassName = "Net", ProviderName = "Realtek" },
            new() { PublishedName = "oem7.inf", OriginalName = "iaStorVD.inf", ClassName = "SCSIAdapter", ProviderName = "Intel" },
        });

        public void OpenInstalledAppsSettings() { }
        public void OpenDeviceManager() { }
    }

    private readonly StubInventory _inventory = new();
    private readonly List<string> _toasts = new();
    private readonly SoftwareAndDriversViewModel _vm;

    /// <summary>
    /// xUnit creates a new instance per test, so each test starts with fresh lists and no toasts.
    /// </summary>
    public SoftwareAndDriversTests() => _vm = new SoftwareAndDriversViewModel(_inventory, new SysinternalsService(), _toasts.Add);

    [Fact]
    public async Task Loading_FillsTheListsAndTheirCountSummaries()
    {
        await _vm.LoadProgramsCommand.ExecuteAsync(null);
        await _vm.LoadDriversCommand.ExecuteAsync(null);

        Assert.Equal(3, _vm.FilteredPrograms.Count);
        Assert.Equal("3 applications installed", _vm.ProgramCountSummary);
        Assert.Equal(3, _vm.FilteredDrivers.Count);
        Assert.Equal("3 3rd-party drivers installed", _vm.DriverCountSummary);
        // Each load adds one toast with its count, in load order.
        Assert.Equal(new[] { "Found 3 installed programs", "Found 3 installed drivers" }, _toasts);
    }

    [Theory]
    [InlineData("  zip ", "7-Zip 24.08")]
    [InlineData("MOZILLA", "Firefox")]
    [InlineData("8.6.9", "Notepad++")]
    public async Task ProgramFilter_MatchesNamePublisherOrVersionIgnoringCase(string filter, string expected)
    {
        await _vm.LoadProgramsAsync();

        // Setting the filter refilters at once. It is trimmed and matched case-insensitively
        // against name, publisher and version; "8.6.9" hits only Notepad++'s version.
        _vm.ProgramFilterText = filter;

        Assert.Equal(expected, Assert.Single(_vm.FilteredPrograms).DisplayName);
        Assert.Equal("Showing 1 of 3 applications", _vm.ProgramCountSummary);

        // Clearing the filter restores the full list and the plain count wording.
        _vm.ProgramFilterText = "";
        Assert.Equal(3, _vm.FilteredPrograms.Count);
        Assert.Equal("3 applications installed", _vm.ProgramCountSummary);
    }

    [Theory]
    [InlineData("display", "oem12.inf")]
    [InlineData("REALTEK", "oem3.inf")]
    [InlineData("OEM7", "oem7.inf")]
    [InlineData("nvlddmkm", "oem12.inf")]
    public async Task DriverFilter_MatchesClassProviderPublishedOrOriginalNameIgnoringCase(string filter, string expected)
    {
        await _vm.LoadDriversAsync();

        // The driver filter also checks the original name: "nvlddmkm" matches only oem12.inf.
        _vm.DriverFilterText = filter;

        Assert.Equal(expected, Assert.Single(_vm.FilteredDrivers).PublishedName);
        Assert.Equal("Showing 1 of 3 drivers", _vm.DriverCountSummary);
    }

    [Fact]
    public async Task FailedScan_KeepsThePreviousListAndReportsTheError()
    {
        await _vm.LoadProgramsAsync();
        _inventory.Programs = () => throw new InvalidOperationException("registry unavailable");

        // This scan throws; the earlier three programs stay, the error goes into the summary and
        // the loading flag is cleared.
        await _vm.LoadProgramsAsync();

        Assert.Equal(3, _vm.FilteredPrograms.Count);
        Assert.Equal("Failed to scan programs: registry unavailable", _vm.ProgramCountSummary);
        Assert.False(_vm.IsLoadingPrograms);
    }
}
