using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using AiBoosterWinUI.Core;
using AiBoosterWinUI.Services;
using Xunit;

namespace AiBoosterWinUI.Tests;

public class VpnServiceTests
{
    /// <summary>
    /// Collects every line the service raises through LogMessage; every read and write takes the
    /// lock, as lines can arrive while a test is asserting.
    /// </summary>
    private readonly List<string> _log = new();

    /// <summary>
    /// The file Connect writes and DeleteGeneratedConfig removes; the tests parse it to see what
    /// the core was given.
    /// </summary>
    private static string GeneratedConfig => Path.Combine(TestEnvironment.AppFolder, "config.json");

    /// <summary>Settings as a user leaves them on the Settings page, on ports free on this machine.</summary>
    private static AppSettings SaveSettings(string selectedNode = "")
    {
        // Changes the shared AppSettings.Current in place, so each call overwrites what the last
        // test left, including resetting SelectedNode to empty unless one is passed.
        var settings = AppSettings.Current;
        settings.MixedPort = TestEnvironment.FreePort();
        settings.ClashApiPort = TestEnvironment.FreePort();
        settings.Dns = "9.9.9.9";
        settings.LogLevel = "debug";
        settings.SelectedNode = selectedNode;
        settings.Save();
        return settings;
    }

    /// <summary>The free config with its selector of two nodes, loaded as Home loads it.</summary>
    private static async Task<string> FreeConfigAsync()
    {
        _ = Backend.Url;
        var (ok, message) = await ActiveConfig.ReloadAsync();
        Assert.True(ok, message);
        return ActiveConfig.Content;
    }

    /// <summary>
    /// With a null corePath the service uses its own core; a path lets a test point it at a missing
    /// binary.
    /// </summary>
    private VpnService NewService(string? corePath = null)
    {
        var vpn = new VpnService(corePath);
        vpn.LogMessage += line => { lock (_log) _log.Add(line); };
        return vpn;
    }

    private static async Task<string> GetThroughProxyAsync(VpnService vpn, string url)
    {
        // Sends the request through the mixed port as an HTTP proxy, so a reply shows that the
        // core is forwarding.
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://" + vpn.ProxyAddress) });
        return await http.GetStringAsync(url);
    }

    /// <summary>
    /// Tries a TCP connect; a refused connection means nothing is bound to that address any more.
    /// </summary>
    private static bool IsListening(string address)
    {
        using var client = new TcpClient();
        try { client.Connect(IPEndPoint.Parse(address)); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public async Task Connect_RunsTheCoreWithTheSettings_CountsTraffic_ShowsTheIp_AndDisconnects()
    {
        var settings = SaveSettings();
        var vpn = NewService();
        var statuses = new List<ConnectionStatus>();
        vpn.StatusChanged += statuses.Add;

        await vpn.Connect(await FreeConfigAsync());
        try
        {
            // LastError is the failure message, so a failed connect shows its reason.
            Assert.True(vpn.Status == ConnectionStatus.Connected, vpn.LastError);
            Assert.Equal($"127.0.0.1:{settings.MixedPort}", vpn.ProxyAddress);
            var generated = JsonNode.Parse(File.ReadAllText(GeneratedConfig))!;
            Assert.Equal(settings.MixedPort, (int)generated["inbounds"]![0]!["listen_port"]!);
            Assert.Equal("9.9.9.9", (string?)generated["dns"]!["servers"]![0]!["server"]);
            Assert.Equal("debug", (string?)generated["log"]!["level"]);
            Assert.Equal($"127.0.0.1:{settings.ClashApiPort}", (string?)generated["experimental"]!["clash_api"]!["external_controller"]);
            // Exactly one inbound, the mixed port, is expected in the generated config.
            Assert.Single(generated["inbounds"]!.AsArray());

            // Totals are read before and after the IP lookup, which goes through the proxy, so
            // both must grow, and download by more than the length of the body.
            var (up, down) = (await vpn.GetTrafficTotalsAsync())!.Value;
            var ip = await vpn.GetPublicIp();
            Assert.Contains("\"query\":\"127.0.0.1\"", ip);
            var (up2, down2) = (await vpn.GetTrafficTotalsAsync())!.Value;
            Assert.True(up2 > up && down2 > down + ip.Length, $"{up}/{down} -> {up2}/{down2}");
            lock (_log) Assert.Contains(_log, l => l.StartsWith("[info] sing-box:") && l.Contains("GET 127.0.0.1"));
        }
        finally
        {
            await vpn.Disconnect();
        }
        // Exactly these four transitions in this order, with no Error in between.
        Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Connected, ConnectionStatus.Disconnecting, ConnectionStatus.Disconnected }, statuses);
        Assert.False(IsListening($"127.0.0.1:{settings.MixedPort}"));
        // Null once disconnected, as there is no core left to ask.
        Assert.Null(await vpn.GetTrafficTotalsAsync());

        vpn.DeleteGeneratedConfig();
        Assert.False(File.Exists(GeneratedConfig));
    }

    [Fact]
    public async Task NodeSwitch_IsRemembered_AndBroughtBackOnReconnect_AndResetDropsOpenTunnels()
    {
        SaveSettings();
        var config = await FreeConfigAsync();
        var vpn = NewService();
        var switched = new List<string>();
        vpn.SelectedNodeChanged += switched.Add;

        await vpn.Connect(config);
        try
        {
            // The free config's only selector starts on free-1.
            Assert.Equal("free-1", (await vpn.GetSelectorsAsync()).Single().Now);
            Assert.True(await vpn.SelectNodeAsync("proxy", "free-2"));
            Assert.Equal("free-2", (await vpn.GetSelectorsAsync()).Single().Now);
            // One switch raises one SelectedNodeChanged and is saved to disk, which
            // AppSettings.Load then reads back.
            Assert.Equal(new[] { "free-2" }, switched);
            Assert.Equal("free-2", AppSettings.Load().SelectedNode);
            Assert.False(await vpn.SelectNodeAsync("proxy", "no-such-node"));

            // A tunnel held open, as a browser keeps one across a network change.
            using var tunnel = new TcpClient();
            await tunnel.ConnectAsync(IPEndPoint.Parse(vpn.ProxyAddress));
            var stream = tunnel.GetStream();
            var backend = new Uri(Backend.Url);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {backend.Authority} HTTP/1.1\r\nHost: {backend.Authority}\r\n\r\n"));
            var buffer = new byte[256];
            Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));

            // After the reset, a read returning 0 means the core closed the tunnel; the
            // five-second token turns a hang into a failure.
            await vpn.ResetNetworkAsync("a network change");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            Assert.Equal(0, await stream.ReadAsync(buffer, timeout.Token));

            // Two calls but one warning: while connected, marking the settings dirty warns only
            // once.
            vpn.MarkSettingsDirty();
            vpn.MarkSettingsDirty();
            lock (_log) Assert.Single(_log, l => l.StartsWith("[warning] Settings changed"));

            await vpn.Disconnect();
            // On reconnect the saved free-2 is brought back instead of the config's default
            // free-1.
            await vpn.Connect(config);
            Assert.Equal(ConnectionStatus.Connected, vpn.Status);
            Assert.Equal("free-2", (await vpn.GetSelectorsAsync()).Single().Now);
        }
        finally
        {
            await vpn.Disconnect();
        }
    }

    [Fact]
    public async Task Connect_WithoutACore_OrWithACoreThatExits_EndsInErrorWithTheReason()
    {
        var config = await FreeConfigAsync();
        SaveSettings();
        // A core path that does not exist ends in Error with the not-found reason.
        var missing = NewService(Path.Combine(TestEnvironment.DataDir, "no-such-dir", "sing-box"));
        await missing.Connect(config);
        Assert.Equal(ConnectionStatus.Error, missing.Status);
        Assert.Contains("sing-box was not found", missing.LastError);

        // The control port is taken, so the core gives up at once.
        var settings = SaveSettings();
        // Holding the Clash API port makes the core exit with code 1, and LastError carries both
        // the exit code and the port.
        var busy = new TcpListener(IPAddress.Loopback, settings.ClashApiPort);
        busy.Start();
        var vpn = NewService();
        try
        {
            await vpn.Connect(config);
            Assert.Equal(ConnectionStatus.Error, vpn.Status);
            Assert.Contains("sing-box exited with code 1", vpn.LastError);
            Assert.Contains(settings.ClashApiPort.ToString(), vpn.LastError);
            lock (_log) Assert.Contains(_log, l => l.StartsWith("[error] sing-box: FATAL"));
        }
        finally
        {
            busy.Stop();
        }

        // The same service, now in Error, can try again; text that is not JSON ends in Error with
        // this message.
        await vpn.Connect("not json");
        Assert.Equal(ConnectionStatus.Error, vpn.Status);
        Assert.StartsWith("The config is not valid sing-box JSON", vpn.LastError);
    }

    [Fact]
    public async Task Connect_OnABusyMixedPort_FallsBackAndSaysSo_AndACoreThatDiesLater_EndsInError()
    {
        var settings = SaveSettings();
        // Holding the mixed port: Connect still reaches Connected on another port and logs a
        // warning that names the taken one.
        var busy = new TcpListener(IPAddress.Loopback, settings.MixedPort);
        busy.Start();
        var vpn = NewService();
        try
        {
            await vpn.Connect(await FreeConfigAsync());
            Assert.Equal(ConnectionStatus.Connected, vpn.Status);
            Assert.NotEqual($"127.0.0.1:{settings.MixedPort}", vpn.ProxyAddress);
            Assert.Contains("\"query\"", await GetThroughProxyAsync(vpn, Backend.Url + "/json"));
            lock (_log) Assert.Contains(_log, l => l.StartsWith($"[warning] Port {settings.MixedPort} is in use"));

            var failed = new TaskCompletionSource();
            // Waits for the Error event caused by killing every process named sing-box; WaitAsync
            // throws if it does not come within ten seconds.
            vpn.StatusChanged += s => { if (s == ConnectionStatus.Error) failed.TrySetResult(); };
            foreach (var core in Process.GetProcessesByName("sing-box")) core.Kill();
            await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.StartsWith("sing-box stopped unexpectedly", vpn.LastError);
            // Once the core has died there are no totals to read.
            Assert.Null(await vpn.GetTrafficTotalsAsync());
        }
        finally
        {
            busy.Stop();
            await vpn.Disconnect();
        }
        // Disconnect from the Error state still ends in Disconnected.
        Assert.Equal(ConnectionStatus.Disconnected, vpn.Status);
    }

    [Fact]
    public async Task Disconnect_WhileConnecting_CancelsTheAttempt()
    {
        var settings = SaveSettings();
        var vpn = NewService();
        // Connect is not awaited, so the status must already be Connecting when the call returns.
        var connecting = vpn.Connect(await FreeConfigAsync());
        Assert.Equal(ConnectionStatus.Connecting, vpn.Status);
        await vpn.Disconnect();
        // The cancelled attempt completes without throwing and leaves the service Disconnected.
        await connecting;
        Assert.Equal(ConnectionStatus.Disconnected, vpn.Status);
        // Waits half a second before checking that nothing listens on the control port, so no core
        // is left running from the cancelled attempt.
        await Task.Delay(500);
        Assert.False(IsListening($"127.0.0.1:{settings.ClashApiPort}"));
    }
}
