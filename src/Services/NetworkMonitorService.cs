/*
 * Collapses bursts of system network address and availability events into one NetworkChanged
 * event, raised 3 seconds after the last event in a burst. Start subscribes to the system events,
 * and Dispose stops the timer and unsubscribes.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Threading;
using ITMultiTool.Models;

namespace ITMultiTool.Services;

public class NetworkMonitorService : INetworkMonitorService, IDisposable
{
    private readonly DispatcherTimer _debounceTimer;
    public event EventHandler? NetworkChanged;

    public NetworkMonitorService()
    {
        _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _debounceTimer.Tick += DebounceTimer_Tick;
    }

    public void Start()
    {
        NetworkChange.NetworkAddressChanged += OnNetworkEvent;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkEvent;
    }

    /// <summary>
    /// Restarting the timer resets the 3-second countdown, so each new event postpones the
    /// notification.
    /// </summary>
    private void OnNetworkEvent(object? sender, EventArgs e)
    {
        // Debounce rapid fluctuations
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    private void DebounceTimer_Tick(object? sender, EventArgs e)
    {
        _debounceTimer.Stop();
        // Notify subscribers to refresh
        NetworkChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _debounceTimer.Stop();
        NetworkChange.NetworkAddressChanged -= OnNetworkEvent;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkEvent;
    }
}
