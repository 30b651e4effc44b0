/*
 * Checks that AppSettings survive a reload and that a bad file is repaired. It also checks that
 * the app log is cut back past its cap, and that system-proxy calls that fail end up only in
 * app.log.
 */
using AiBoosterWinUI.Core;
using Xunit;

namespace AiBoosterWinUI.Tests;

public class CoreTests
{
    private static string SettingsFile => Path.Combine(TestEnvironment.AppFolder, "settings.json");
    private static string LogFile => Path.Combine(TestEnvironment.AppFolder, "app.log");

    [Fact]
    public void Settings_AreBackOnTheNextLaunch_AndAHandEditedFileIsMadeSafe()
    {
        var settings = AppSettings.Current;
        settings.AutoConnect = true;
        settings.EnableTun = true;
        settings.Dns = "8.8.8.8";
        settings.Save();
        var relaunched = AppSettings.Load();
        Assert.True(relaunched.AutoConnect);
        Assert.True(relaunched.EnableTun);
        Assert.Equal("8.8.8.8", relaunched.DnsAddress());

        File.WriteAllText(SettingsFile, """{ "mixedPort": 0, "clashApiPort": 18334, "dns": " ", "logLevel": "WARNING", "selectedNode": null }""");
        var repaired = AppSettings.Load();
        Assert.Equal(18334, repaired.MixedPort);
        Assert.Equal(18335, repaired.ClashApiPort);
        Assert.Equal("1.1.1.1", repaired.DnsAddress());
        Assert.Equal("warn", repaired.LogLevel);
        Assert.Equal("", repaired.SelectedNode);

        File.WriteAllText(SettingsFile, "{ not json");
        // Unparsable JSON is expected to give defaults. The save that follows writes them back, so
        // later tests start from defaults.
        Assert.Equal(18334, AppSettings.Load().MixedPort);
        new AppSettings().Save();
    }

    [Fact]
    public void Log_IsWrittenToAppLog_AndCutBackPastItsCap()
    {
        AppLog.Write("[info] first line");
        Assert.Contains("[info] first line", File.ReadAllText(LogFile));

        // One line over 2 MiB pushes the log past its cap. After that, the first line should end
        // with the truncation marker, followed by the exception text with the inner exception on
        // its own " ---> " line.
        AppLog.Write(new string('x', 2 * 1024 * 1024 + 1));
        AppLog.WriteException("[error] after the cap", new InvalidOperationException("outer", new TimeoutException("inner")));
        var lines = File.ReadAllLines(LogFile);
        Assert.EndsWith("--- log truncated ---", lines[0]);
        Assert.Contains("[error] after the cap: System.InvalidOperationException: outer", lines[1]);
        Assert.Contains("  ---> System.TimeoutException: inner", lines[2]);
    }

    [Fact]
    public void SystemProxy_OffWindows_FailsInsideItsGuard_AndTheAppCarriesOn()
    {
        var settings = new AppSettings { SystemProxy = true };
        SystemProxyManager.RepairOnStartup(settings.MixedPort);
        SystemProxyManager.Apply(settings, true, 40000);
        SystemProxyManager.Apply(settings, false);
        // None of the three calls may throw. Their failure is expected only as this log entry.
        Assert.Contains("System proxy operation failed", File.ReadAllText(LogFile));
    }
}
