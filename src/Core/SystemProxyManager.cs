using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace AiBoosterWinUI.Core;

/// <summary>
/// Points the Windows system proxy at the local sing-box mixed port while connected,
/// and puts the previous settings back on disconnect. The previous values are backed up
/// before they are overwritten so they can be restored exactly.
/// </summary>
public static class SystemProxyManager
{
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    // HKCU\Software\AI Booster\SystemProxyBackup holds what the proxy settings were before
    // we touched them, plus whether we currently own the live values.
    private const string BackupPath = @"Software\AI Booster\SystemProxyBackup";
    // Settings-changed/refresh push so WinINet applies the new values right away.
    private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
    private const int INTERNET_OPTION_REFRESH = 37;

    // Serialises the read-decide-write against the shared backup record across processes.
    private static readonly Mutex Gate = new(false, @"Local\AIBooster.SystemProxy");

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    /// <summary>
    /// Loopback, link-local and private ranges that bypass the proxy, plus &lt;local&gt;
    /// for single-label names.
    /// </summary>
    private static string BuildBypassList()
    {
        var parts = new List<string>
        {
            "localhost", "127.*", "::1", "169.254.*", // loopback + APIPA
            "10.*",                                    // 10.0.0.0/8
        };
        for (int b = 16; b <= 31; b++) parts.Add($"172.{b}.*");  // 172.16.0.0/12
        parts.Add("192.168.*");                        // 192.168.0.0/16
        parts.Add("<local>");                          // single-label / bare intranet names
        return string.Join(";", parts);
    }

    /// <summary>Reconcile the system proxy with the current settings: on while connected and the user wants it, off otherwise.</summary>
    /// <param name="livePort">The port sing-box actually bound, if it fell back. Using the saved port here would point Windows at a proxy that is not listening.</param>
    public static void Apply(AppSettings settings, bool connected, int? livePort = null)
    {
        // Turning the setting off and disconnecting both go through Disable, which changes nothing
        // unless this app owns the live values.
        if (settings.SystemProxy && connected)
            Enable(livePort ?? settings.MixedPort);
        else
            Disable();
    }

    private static string OurServer(int port) => $"127.0.0.1:{port}";

    public static void Enable(int port)
    {
        Guarded(() =>
        {
            using var reg = Registry.CurrentUser.OpenSubKey(RegPath, true);
            if (reg is null) return;

            // Back the original values up BEFORE overwriting them, and only once — if we already
            // own the live values, they are ours, not the original, and must never overwrite
            // the real backup.
            if (!WeOwn() && !SaveBackup(reg, port))
            {
                // No safe backup means no safe disable — restoring later would destroy whatever the
                // user originally had instead of restoring it. Better to do nothing at all.
                AppLog.Write("System proxy left alone: the previous configuration could not be backed up.");
                return;
            }
            // The live values are written only after a backup succeeded or ownership was already
            // held. Re-enabling while owned overwrites them without touching the backed-up values,
            // but the recorded server follows the port (a fallback or a changed setting), or
            // restore would take our own value for a hand change and leave a dead port behind.
            using (var backup = Registry.CurrentUser.CreateSubKey(BackupPath))
                backup?.SetValue("AppliedServer", OurServer(port), RegistryValueKind.String);
            reg.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            reg.SetValue("ProxyServer", OurServer(port), RegistryValueKind.String);
            // While connected, this list replaces the user's own override entirely; the original
            // is kept in the backup.
            reg.SetValue("ProxyOverride", BuildBypassList(), RegistryValueKind.String);
            // Notify runs after all three writes so WinINet picks them up together.
            Notify();
            AppLog.Write($"System proxy -> {OurServer(port)}");
        });
    }

    public static void Disable()
    {
        Guarded(() =>
        {
            using var reg = Registry.CurrentUser.OpenSubKey(RegPath, true);
            if (reg is null) return;

            // Only act when we own the registry state; otherwise the user's own settings stay as they are.
            if (!WeOwn()) return;

            RestoreBackup(reg);
            Notify();
        });
    }

    public static void RepairOnStartup(int configuredPort)
    {
        Guarded(() =>
        {
            using var reg = Registry.CurrentUser.OpenSubKey(RegPath, true);
            if (reg is null) return;

            // Put back anything a previous run left pointing at our own port.
            if (WeOwn())
            {
                AppLog.Write("System proxy was left redirected by a previous run — restoring it.");
                RestoreBackup(reg);
                Notify();
                return;
            }

            // Only an enabled proxy with a non-empty server string is examined further.
            if (reg.GetValue("ProxyEnable") is not int enabled || enabled == 0) return;
            if (reg.GetValue("ProxyServer") is not string server || server.Length == 0) return;

            // A port that is listening, or that cannot be checked, is kept as is.
            if (IsLoopbackListening(server)) return;

            // The server it points at is a loopback port nothing is listening on. If it is our
            // own port, it is a leftover from an earlier run; switch it off.
            if (server == OurServer(configuredPort))
            {
                AppLog.Write($"Clearing a dead proxy left pointing at our own port ({server}).");
                // Only ProxyEnable is cleared. ProxyServer and ProxyOverride stay as found, since
                // there is no owned backup to restore them from.
                reg.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                Notify();
                return;
            }

            // Something else put it there; it is not ours to take down, so only warn.
            AppLog.Write($"Warning: the system proxy is set to {server} but nothing is listening there. It was not set by this app, so it has been left alone — but network requests (including this app's own subscription download) will fail until it is fixed.");
        });
    }

    // ----- ownership / backup -----

    /// <summary>True if the registry state currently reflects a write this app made, rather than values that were already there.</summary>
    private static bool WeOwn()
    {
        using var key = Registry.CurrentUser.OpenSubKey(BackupPath);
        // Only a value of exactly 1 counts; a missing key or value means not owned.
        return key?.GetValue("Owned") is 1;
    }

    /// <summary>Captures the original values, including whether a value was absent entirely, so a restore can put it back the way it was rather than as a blank.</summary>
    private static bool SaveBackup(RegistryKey live, int port)
    {
        try
        {
            using var backup = Registry.CurrentUser.CreateSubKey(BackupPath);
            if (backup is null) return false;
            // Owned is set last, so an exception partway through never claims ownership over a
            // half-written backup.
            CopyValue(backup, "ProxyEnable", live.GetValue("ProxyEnable"));
            CopyValue(backup, "ProxyServer", live.GetValue("ProxyServer"));
            CopyValue(backup, "ProxyOverride", live.GetValue("ProxyOverride"));
            // Remember exactly which server string we wrote, so restore can tell our value
            // apart from one the user has since changed by hand.
            backup.SetValue("AppliedServer", OurServer(port), RegistryValueKind.String);
            backup.SetValue("Owned", 1, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception)
        {
            // Ownership is not claimed here: the caller bails out without overwriting anything
            // when this returns false.
            return false;
        }
    }

    private static void RestoreBackup(RegistryKey live)
    {
        using var backup = Registry.CurrentUser.OpenSubKey(BackupPath, writable: true);
        if (backup is null)
        {
            // Nothing to put back from; drop the ownership claim.
            ClearOwnership();
            return;
        }

        // Only restore if the registry still holds exactly what we wrote. If the user changed
        // the proxy since, their change wins; we just drop our ownership claim.
        var applied = backup.GetValue("AppliedServer") as string;
        var current = live.GetValue("ProxyServer") as string;
        // If either string is missing, the comparison is skipped and the backup is restored.
        if (applied is not null && current is not null && current != applied)
        {
            AppLog.Write($"System proxy was changed by hand to {current} — leaving it and dropping our claim.");
            // Only the claim is dropped. The backed-up values stay but are not read again until
            // the next Enable overwrites them.
            backup.SetValue("Owned", 0, RegistryValueKind.DWord);
            return;
        }

        Restore(live, backup, "ProxyEnable");
        Restore(live, backup, "ProxyServer");
        Restore(live, backup, "ProxyOverride");
        // Owned is cleared only after all three values are back. If a restore throws, the claim
        // survives, so the next Disable or startup repair tries again.
        backup.SetValue("Owned", 0, RegistryValueKind.DWord);
    }

    private static void ClearOwnership()
    {
        try
        {
            using var backup = Registry.CurrentUser.CreateSubKey(BackupPath);
            backup?.SetValue("Owned", 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>Whether anything is accepting connections on <paramref name="server"/>. Anything that cannot be
    /// checked counts as listening, so it is left alone.</summary>
    private static bool IsLoopbackListening(string server)
    {
        var colon = server.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(server[(colon + 1)..], out var port))
            return true;  // cannot tell — do not touch it

        // Brackets are stripped, so "[::1]:8080" yields host "::1".
        var host = server[..colon].Trim('[', ']');
        if (host != "127.0.0.1" && host != "localhost" && host != "::1")
            return true;  // not a loopback target at all

        try
        {
            // The match is by port alone across all local addresses, so a listener on any
            // interface with that port counts.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Any(e => e.Port == port);
        }
        catch { return true; }  // when in doubt, do not touch it
    }

    // ----- primitives -----

    /// <summary>
    /// Runs <paramref name="work"/> under the cross-process lock. Any exception is swallowed:
    /// a failure to touch the *system's* proxy must never be enough to break the
    /// app's own connect/disconnect/exit flow.
    /// </summary>
    private static void Guarded(Action work)
    {
        bool held = false;
        try
        {
            held = Gate.WaitOne(TimeSpan.FromSeconds(5));
            work();
        }
        catch (AbandonedMutexException)
        {
            // A previous holder died mid-operation without releasing — the lock is now ours.
            held = true;
            // WaitOne throws before work has run, so work runs here once; its failures are
            // swallowed without logging.
            try { work(); } catch (Exception) { }
        }
        catch (Exception ex)
        {
            AppLog.Write($"System proxy operation failed: {ex.Message}");
        }
        finally
        {
            // The mutex is released only when this thread acquired it, because releasing an
            // unowned mutex throws.
            if (held)
                try { Gate.ReleaseMutex(); } catch { }
        }
    }

    private static void CopyValue(RegistryKey target, string name, object? value)
    {
        // A missing value is recorded as a name.Absent marker and any stale copy is deleted, so
        // Restore deletes the live value instead of writing a blank.
        if (value is null)
        {
            target.SetValue(name + ".Absent", 1, RegistryValueKind.DWord);
            target.DeleteValue(name, throwOnMissingValue: false);
            return;
        }
        target.DeleteValue(name + ".Absent", throwOnMissingValue: false);
        target.SetValue(name, value,
            value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
    }

    private static void Restore(RegistryKey live, RegistryKey backup, string name)
    {
        // The Absent marker wins over any stored value.
        if (backup.GetValue(name + ".Absent") is 1)
        {
            live.DeleteValue(name, throwOnMissingValue: false);
            return;
        }
        var value = backup.GetValue(name);
        if (value is not null)
        {
            live.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }
        else if (name == "ProxyEnable")
        {
            // A value that was somehow never recorded at all gets the safest interpretation
            // rather than being left as ours.
            live.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        }
        else
        {
            live.DeleteValue(name, throwOnMissingValue: false);
        }
    }

    /// <summary>Tell WinINet the settings changed so new connections pick them up immediately.</summary>
    private static void Notify()
    {
        // A null handle makes both notifications global rather than tied to one WinINet session.
        InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
    }
}
