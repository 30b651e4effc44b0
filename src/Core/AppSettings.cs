using System;
using System.IO;
using System.Text.Json;

namespace AiBoosterWinUI.Core;

/// <summary>User preferences the release must remember between launches.</summary>
public sealed class AppSettings
{
    private static readonly string _dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiBooster");
    private static readonly string _file = Path.Combine(_dir, "settings.json");
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static AppSettings? _current;
    /// <summary>
    /// Loaded lazily on first access. Save replaces it with the instance just written, so later
    /// reads see the saved values without rereading the file.
    /// </summary>
    public static AppSettings Current => _current ??= Load();

    /// <summary>Loopback mixed port sing-box listens on, and the proxy the system-proxy mode points at.</summary>
    public int MixedPort { get; set; } = 18334;
    /// <summary>Route all system traffic into the tunnel through a TUN inbound.</summary>
    public bool EnableTun { get; set; }
    /// <summary>
    /// Point the Windows system proxy at the local mixed port while connected, and put it back on
    /// disconnect. Off by default.
    /// </summary>
    public bool SystemProxy { get; set; }
    /// <summary>DNS server used for lookups.</summary>
    public string Dns { get; set; } = "1.1.1.1";
    /// <summary>sing-box log verbosity.</summary>
    public string LogLevel { get; set; } = "info";
    /// <summary>Loopback port the Clash-compatible control API listens on.</summary>
    public int ClashApiPort { get; set; } = 18756;
    /// <summary>Connect automatically on launch.</summary>
    public bool AutoConnect { get; set; }
    /// <summary>Node tag the user last settled on, remembered so a restart brings the same one back.</summary>
    public string SelectedNode { get; set; } = "";

    /// <summary>The configured DNS server, trimmed, falling back to 1.1.1.1 when empty.</summary>
    public string DnsAddress()
    {
        var value = (Dns ?? "").Trim();
        if (value.Length == 0) return "1.1.1.1";
        return value;
    }

    /// <summary>Normalises values loaded from disk so a later edit, or a hand-edited file, cannot hand sing-box something it will reject.</summary>
    public AppSettings Sanitized()
    {
        if (MixedPort is < 1 or > 65535) MixedPort = 18334;
        if (ClashApiPort is < 1 or > 65535) ClashApiPort = 18756;
        // The two ports must differ. On a clash the API port moves up one, e.g. 18334 gives 18335,
        // or down to 65534 when the mixed port is 65535.
        if (ClashApiPort == MixedPort) ClashApiPort = MixedPort == 65535 ? 65534 : MixedPort + 1;
        SelectedNode ??= "";
        if (string.IsNullOrWhiteSpace(Dns)) Dns = "1.1.1.1";
        // Only lowercase known levels are kept. "warning" becomes "warn", and null or any other
        // value becomes "info".
        LogLevel = (LogLevel?.ToLowerInvariant()) switch
        {
            "trace" or "debug" or "warn" or "error" => LogLevel!.ToLowerInvariant(),
            "warning" => "warn",
            _ => "info",
        };
        return this;
    }

    public static AppSettings Load()
    {
        // A missing, unreadable or malformed file, or a literal null in it, yields defaults rather
        // than an error.
        try
        {
            if (File.Exists(_file) && JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file), _json) is { } loaded)
                return loaded.Sanitized();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var tmp = _file + ".tmp";
            // The file is written to a sibling temp file first and then moved over the real one,
            // so an interrupted write leaves the previous file intact.
            File.WriteAllText(tmp, JsonSerializer.Serialize(Sanitized(), _json));
            File.Move(tmp, _file, overwrite: true);
            _current = this;
        }
        catch { /* preferences failing to save must never take the app down */ }
    }
}
