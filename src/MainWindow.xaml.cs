/*
 * Hosts page navigation and, while the VPN service reports Connected, polls its traffic totals
 * every 2 s to show running totals and per-second rates. It also turns interface address changes
 * and long gaps between ticks into network-reset requests to the VPN service, throttled to one per
 * 10 s with at most one running. A static reference to the last constructed window lets other code
 * select a menu item by tag.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using AiBoosterWinUI.Core;
using AiBoosterWinUI.Pages;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AiBoosterWinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set in the constructor; until a window exists NavigateTo does nothing.
    /// </summary>
    private static MainWindow? _current;

    private readonly DispatcherTimer _trafficTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    // Never start a second network reset while one is in flight.
    private int _resetInFlight;
    /// <summary>
    /// Starts empty, so the first address change with any active interface counts as a change.
    /// </summary>
    private string _networkFingerprint = string.Empty;
    /// <summary>
    /// MinValue means the 10 s throttle never blocks the first reset.
    /// </summary>
    private DateTime _lastNetworkReset = DateTime.MinValue;

    // Never start a second counter probe while one is in flight.
    private bool _pollInFlight;
    /// <summary>
    /// Cumulative byte counters from the previous sample; zeroed on each connect.
    /// </summary>
    private long _lastUp, _lastDown;

    // A large wall-clock jump between 2s ticks means the OS resumed from
    // sleep; that triggers the same reset a network change does.
    private DateTime _lastTick = DateTime.MinValue;

    // Time of the previous counter sample, for the rate math.
    private DateTime _lastSample = DateTime.MinValue;

    public MainWindow()
    {
        InitializeComponent();
        _current = this;

        Title = "AI Booster";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 720));

        _trafficTimer.Tick += TrafficTimer_Tick;
        // The handler enqueues its work on the window's dispatcher queue before touching the timer
        // or text blocks.
        HomePage.VpnServiceInstance.StatusChanged += OnVpnStatusChanged;
        NetworkChange.NetworkAddressChanged += (_, _) => OnNetworkAddressChanged();

        Closed += (_, _) =>
        {
            // Last line of defense: never leave the system proxy pointing at
            // a port that is gone once the app exits.
            try { SystemProxyManager.Disable(); }
            catch (Exception ex) { AppLog.WriteException("proxy teardown on close", ex); }
        };

        // Marking the failure handled stops it from propagating; it is recorded in both the app
        // log and the logs page.
        ContentFrame.NavigationFailed += (_, e) =>
        {
            AppLog.WriteException("NAVIGATION FAILED -> " + e.SourcePageType?.FullName, e.Exception);
            LogsPage.AddLog($"Could not open {e.SourcePageType?.Name}: {e.Exception?.Message}");
            e.Handled = true;
        };
    }

    /// <summary>
    /// Only MenuItems are searched; setting SelectedItem raises SelectionChanged, which does the
    /// actual navigation. An unknown tag leaves the selection unchanged.
    /// </summary>
    public static void NavigateTo(string tag)
    {
        var window = _current;
        if (window == null)
        {
            return;
        }
        foreach (var item in window.NavView.MenuItems)
        {
            if (item is NavigationViewItem navItem && navItem.Tag?.ToString() == tag)
            {
                window.NavView.SelectedItem = navItem;
                return;
            }
        }
    }

    private void NavView_Loaded(object sender, RoutedEventArgs e)
    {
        // Assumes the first menu item is the home page.
        NavView.SelectedItem = NavView.MenuItems[0];
        ContentFrame.Navigate(typeof(HomePage));
    }

    private void NavView_SelectionChanged(
        NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Prefers the container, falling back to SelectedItem when that is itself a
        // NavigationViewItem.
        var item = args.SelectedItemContainer as NavigationViewItem
                   ?? args.SelectedItem as NavigationViewItem;
        if (item == null)
        {
            AppLog.Write($"Navigation ignored: no NavigationViewItem for selection ({args.SelectedItem?.GetType().Name ?? "null"})");
            return;
        }
        // Switch over the known pages rather than resolving the tag by
        // reflection.
        var tag = item.Tag?.ToString();
        // A null or unknown tag falls back to HomePage.
        Type target = tag switch
        {
            "home" => typeof(HomePage),
            "proxies" => typeof(ProxiesPage),
            "profiles" => typeof(ProfilesPage),
            "logs" => typeof(LogsPage),
            "settings" => typeof(SettingsPage),
            _ => typeof(HomePage),
        };
        var navigated = ContentFrame.Navigate(target);
        AppLog.Write($"NAV tag={tag} -> {target.Name} ok={navigated} current={ContentFrame.Content?.GetType().Name ?? "null"}");
    }

    private void OnVpnStatusChanged(ConnectionStatus status)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (status == ConnectionStatus.Connected)
            {
                // Clearing the sample state makes the first tick show "Connected" instead of a
                // rate against an older session's counters, and clearing _lastTick keeps the
                // disconnected time from looking like a suspend.
                _lastSample = DateTime.MinValue;
                _lastUp = 0;
                _lastDown = 0;
                _lastTick = DateTime.MinValue;
                _trafficTimer.Start();
            }
            else
            {
                _trafficTimer.Stop();
                TrafficStats.Text = "↑ 0 B  ↓ 0 B";
                // Every status other than Connected or Connecting shows "Not connected".
                TrafficRate.Text = status == ConnectionStatus.Connecting ? "Connecting…" : "Not connected";
            }
        });
    }

    private void OnNetworkAddressChanged()
    {
        // Only react when the set of active interfaces and their addresses
        // really changed.
        string raw;
        try
        {
            // Up, non-loopback interfaces with id, type and sorted addresses, themselves sorted,
            // so the same network state always yields the same string whatever the enumeration
            // order.
            raw = string.Join("|", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => $"{n.Id}:{n.NetworkInterfaceType}:" + string.Join(",",
                    n.GetIPProperties().UnicastAddresses
                        .Select(u => u.Address.ToString())
                        .OrderBy(x => x)))
                .OrderBy(x => x));
        }
        catch
        {
            // A fresh GUID never equals the stored fingerprint, so a failed enumeration is treated
            // as a change.
            raw = Guid.NewGuid().ToString();
        }
        if (raw == _networkFingerprint)
        {
            return;
        }
        _networkFingerprint = raw;
        RequestNetworkReset("a network change");
    }

    private void RequestNetworkReset(string reason)
    {
        var vpn = HomePage.VpnServiceInstance;
        if (vpn.Status != ConnectionStatus.Connected)
        {
            return;
        }
        // Exchange returns the previous value; 1 means a reset is already running.
        if (Interlocked.Exchange(ref _resetInFlight, 1) == 1)
        {
            return;
        }
        var now = DateTime.UtcNow;
        // A request 4 s after the last reset is dropped, and the flag is released here because no
        // task will clear it.
        if ((now - _lastNetworkReset).TotalSeconds < 10)
        {
            Interlocked.Exchange(ref _resetInFlight, 0);
            return;
        }
        _lastNetworkReset = now;
        // The reset runs off the UI thread; finally releases the flag whether it succeeded or
        // threw.
        _ = Task.Run(async () =>
        {
            try
            {
                await vpn.ResetNetworkAsync(reason);
            }
            catch (Exception ex)
            {
                AppLog.WriteException("network reset", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _resetInFlight, 0);
            }
        });
    }

    private async void TrafficTimer_Tick(object sender, object e)
    {
        // A wall-clock hole far longer than the 2 s tick means the machine
        // was suspended.
        var now = DateTime.UtcNow;
        // Skipped on the first tick after connect; a 95 s gap gives the reason "a 95s suspend".
        if (_lastTick != DateTime.MinValue && (now - _lastTick).TotalSeconds > 30)
        {
            RequestNetworkReset($"a {(int)(now - _lastTick).TotalSeconds}s suspend");
        }

        _lastTick = now;
        // Async ticks can overlap when the await outlasts 2 s, so later ticks skip the probe while
        // the suspend check still runs.
        if (_pollInFlight)
        {
            return;
        }
        _pollInFlight = true;
        try
        {
            var totals = await HomePage.VpnServiceInstance.GetTrafficTotalsAsync();
            // The previous sample is kept, so the next rate spans the missed interval.
            if (totals == null)
            {
                TrafficRate.Text = "Counters unavailable";
                return;
            }
            var (up, down) = totals.Value;
            TrafficStats.Text = $"↑ {FormatBytes(up)}  ↓ {FormatBytes(down)}";
            var sampledAt = DateTime.UtcNow;
            if (_lastSample != DateTime.MinValue)
            {
                // Up going from 1,000,000 to 1,204,800 over 2 s gives 102,400 B/s, shown as "100
                // KB/s"; Max clamps to 0 if a counter goes backwards.
                var seconds = (sampledAt - _lastSample).TotalSeconds;
                // Guards against dividing by zero when two samples share a timestamp.
                if (seconds > 0)
                {
                    var upRate = (long)Math.Max(0, (up - _lastUp) / seconds);
                    var downRate = (long)Math.Max(0, (down - _lastDown) / seconds);
                    TrafficRate.Text = $"↑ {FormatBytes(upRate)}/s  ↓ {FormatBytes(downRate)}/s";
                }
            }
            else
            {
                // The first sample only sets the baseline.
                TrafficRate.Text = "Connected";
            }
            _lastSample = sampledAt;
            _lastUp = up;
            _lastDown = down;
        }
        finally
        {
            _pollInFlight = false;
        }
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var index = 0;
        // Divides by 1024 until below 1024 or at TB; 1536 gives "1.5 KB", while values under 1024
        // print as whole bytes, such as "512 B".
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return index == 0 ? $"{bytes} {units[0]}" : $"{value:0.#} {units[index]}";
    }
}
